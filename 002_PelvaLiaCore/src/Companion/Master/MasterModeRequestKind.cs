/*
 * Separates a master-mode request for control from one for multi-view.
 */
namespace PelvaLia.Core.Companion.Master;

public enum MasterModeRequestKind
{
    Control,
    MultiView,
}
