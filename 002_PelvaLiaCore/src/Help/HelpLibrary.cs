namespace PelvaLia.Core.Help;

public static partial class HelpLibrary
{
}
