/*
 * Declares an empty static class, which cannot be instantiated or inherited.
 */
namespace PelvaLia.Core.Companion.Director;

public static class DirectorStateBuilder
{
}
