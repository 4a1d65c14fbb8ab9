namespace PelvaLia.Core.Cameras
{
    /// <summary>Ren hälsologik per tick i receive-loopen:
    ///
    /// 1. Tystnad längre än DisconnectedAfterSeconds -> borta (Disconnected),
    ///    AttemptReconnect sätts
    /// 2. Tystnad längre än FrozenAfterSeconds -> frusen (Frozen)
    /// 3. Färsk bild -> ResetReconnectAttempts
    ///
    /// Har ingen bild setts ännu gäller InitialConnectionGraceSeconds räknat
    /// från mottagarens start.</summary>
    public static class NdiHealthCheck
    {
        /// <param name="now">Mäturet (s).</param>
        /// <param name="lastFrameTime">Senaste färska bild; null om ingen bild
        /// har setts.</param>
        /// <param name="receiverStartTime">Mottagarens starttid; gräns för första bilden.</param>
        public static HealthCheckResult Check(NdiTimings t, double now, double? lastFrameTime,
            double receiverStartTime, bool isConnected)
        {
            // Age is measured from the last fresh frame, not from receiver start. With
            // FrozenAfterSeconds 2 and DisconnectedAfterSeconds 5, age 3 gives Frozen and age 6
            // gives Disconnected.
            if (lastFrameTime is double last)
            {
                double age = now - last;
                // This is checked before the frozen limit, so an age past both limits reports
                // Disconnected. The comparison is strict, so an age exactly at the limit does not
                // count.
                if (age > t.DisconnectedAfterSeconds)
                {
                    // Borta: status Disconnected och AttemptReconnect.
                    return new HealthCheckResult(SourceStatus.Disconnected, AttemptReconnect: true,
                        ResetReconnectAttempts: false);
                }
                if (age > t.FrozenAfterSeconds)
                {
                    // Frusen: ingen AttemptReconnect.
                    return new HealthCheckResult(SourceStatus.Frozen, AttemptReconnect: false,
                        ResetReconnectAttempts: false);
                }
                return new HealthCheckResult(null, AttemptReconnect: false, ResetReconnectAttempts: true);
            }
            // Ingen bild har setts ännu (kallstart).
            if (now - receiverStartTime > t.InitialConnectionGraceSeconds)
            {
                return new HealthCheckResult(SourceStatus.Disconnected, AttemptReconnect: true,
                    ResetReconnectAttempts: false);
            }
            // Inom graceperioden: utan anslutning sätts Disconnected direkt
            // (utan AttemptReconnect); med anslutning väntas hela graceperioden ut.
            if (!isConnected)
            {
                return new HealthCheckResult(SourceStatus.Disconnected, AttemptReconnect: false,
                    ResetReconnectAttempts: false);
            }
            // Connected and within grace: no status and no recovery, so the current status stays
            // as it is.
            return new HealthCheckResult(null, AttemptReconnect: false, ResetReconnectAttempts: false);
        }
    }
}
