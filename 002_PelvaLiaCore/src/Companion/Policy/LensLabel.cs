using System.Linq;

namespace PelvaLia.Core.Companion.Policy;

/// <summary>
/// The label a lens is shown under: the lens kind, the owner's device name and the
/// device model. An empty <c>Device</c> says "no name".
/// </summary>
public sealed record LensLabel(string Lens, string Device, string Model)
{
    /// <summary>
    /// <paramref name="Lens"/> followed by the device name. When the model starts with
    /// iPhone, iPad or iPod and that word is not already the device name, it is shown
    /// in parentheses after the device name, or on its own when there is no device name.
    /// With neither, the bare lens is shown.
    /// </summary>
    public string Text
    {
        get
        {
            // Only the leading letters are taken, so "iPhone14,3" gives "iPhone" and "iPad13,1"
            // gives "iPad". Any other model adds nothing.
            var kind = new string(Model.TakeWhile(char.IsLetter).ToArray());
            var model = kind is "iPhone" or "iPad" or "iPod" ? kind : "";
            var who = Device;
            // The comparison ignores case, so a device named "iphone" is not followed by
            // "(iPhone)". Example: "Wide", "Stage Left", "iPhone14,3" gives "Wide - Stage
            // Left(iPhone)".
            if (model.Length > 0 && !string.Equals(model, Device, System.StringComparison.OrdinalIgnoreCase))
                who = Device.Length == 0 ? model : $"{Device}({model})";
            return who.Length == 0 ? Lens : $"{Lens} - {who}";
        }
    }
}
