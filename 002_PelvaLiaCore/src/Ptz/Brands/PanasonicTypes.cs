namespace PelvaLia.Core.Ptz.Brands;

/// <summary>The Panasonic head families; see <see cref="PanasonicFamilyInfo"/>.</summary>
public enum PanasonicFamily { Generic, Unknown, He40, He130, Ue50, Ue100, Ue150, Ue160 }

/// <summary>The refusals a Panasonic head answers with: ER1 to ER3.</summary>
public enum PanasonicRefusal
{
    /// <summary>ER1: the command is not supported.</summary>
    Unsupported = 1,
    /// <summary>ER2: the head is in standby or busy.</summary>
    Busy = 2,
    /// <summary>ER3: the value is out of range.</summary>
    OutOfRange = 3,
}
