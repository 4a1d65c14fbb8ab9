using System;

namespace PelvaLia.Core.Ptz
{
    /// <summary>
    /// Encoder for Panasonic AW-series HTTP CGI legacy mode. One method per
    /// subcommand. Returns null for unsupported encodings rather than throwing — callers can
    /// decide whether to fall back to a different protocol or surface an "unsupported" error.
    /// </summary>
    public static class HttpCgiEncoder
    {
        /// <summary>
        /// Maps a <see cref="PtzCommand"/> to its legacy-HTTP-mode parameter string. Append the
        /// returned string after <c>http://&lt;cam&gt;/cgi-bin/aw_ptz?cmd=</c> in the request URL.
        /// Returns null for commands that have no legacy-HTTP form (absolute pose, continuous
        /// move, presets, AF/AE/WB, tour, IR, etc.).
        /// </summary>
        public static string? Params(PtzCommand command) => command switch
        {
            // Pan/tilt: direction + magnitude 1..24. Mixed pan+tilt picks the dominant axis since
            // legacy HTTP doesn't accept simultaneous pan+tilt.
            PtzCommand.PanTilt pt when pt.Pan == 0 && pt.Tilt == 0 => "ptzcmd&ptzstop",
            PtzCommand.PanTilt pt => ServicePanTilt(pt),

            // Zoom: sign picks direction, magnitude scaled by 7.
            PtzCommand.Zoom z when z.Speed == 0 => "ptzcmd&zoomstop",
            PtzCommand.Zoom z => $"ptzcmd&{(z.Speed > 0 ? "zoomin" : "zoomout")}&{(int)(Math.Abs(z.Speed) * 7)}",

            // Focus: sign picks near/far. AF on/off are separate.
            PtzCommand.Focus f when f.Speed == 0 => "ptzcmd&focusstop",
            PtzCommand.Focus f => f.Speed > 0 ? "ptzcmd&focusin" : "ptzcmd&focusout",
            PtzCommand.AutoFocus => "ptzcmd&focusauto",

            // Presets.
            PtzCommand.StorePreset sp => $"ptzcmd&posset&{sp.Index}",
            PtzCommand.RecallPreset rp => $"ptzcmd&poscall&{rp.Index}",

            // Stop, AE, WB.
            PtzCommand.Stop => "ptzcmd&ptzstop",
            PtzCommand.ExposureAuto => "ptzcmd&autoexp",
            PtzCommand.WhiteBalanceAuto => "ptzcmd&autowhitebalance",

            _ => null,
        };

        /// <summary>
        /// Only reached with at least one nonzero axis, because the all-zero case is turned into a
        /// stop first.
        /// </summary>
        private static string ServicePanTilt(PtzCommand.PanTilt pt)
        {
            // Takes the larger axis times 24, truncated, then kept within 1..24. For example, pan
            // 0.3 and tilt 0.1 give 7.2, which becomes 7. A speed of 0.01 would truncate to 0 but
            // is raised to 1, so any nonzero input still moves.
            int magnitude = Math.Clamp((int)(Math.Max(Math.Abs(pt.Pan), Math.Abs(pt.Tilt)) * 24f), 1, 24);
            // Ties go to pan. Positive pan sends "left" and positive tilt sends "up".
            if (Math.Abs(pt.Pan) >= Math.Abs(pt.Tilt))
                return $"ptzcmd&{(pt.Pan > 0 ? "left" : "right")}&{magnitude}";
            return $"ptzcmd&{(pt.Tilt > 0 ? "up" : "down")}&{magnitude}";
        }
    }
}
