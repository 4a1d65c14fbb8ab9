namespace PelvaLia.Core.Cameras
{
    /// <summary>Tvåstegsåteranslutning: först snabba försök med
    /// ReconnectIntervalSeconds emellan, efter MaxFastReconnectAttempts glesare
    /// med SlowReconnectIntervalSeconds. Från UrlFallbackAfterAttempts växlar
    /// varje försök mellan den kända adressen och urlAddressen.</summary>
    public sealed class NdiReconnectPolicy
    {
        /// <summary>
        /// With the default 0, the first attempt can begin once now reaches
        /// ReconnectIntervalSeconds.
        /// </summary>
        public NdiReconnectPolicy(double startTime = 0)
        {
            ReceiverStartTime = startTime;
        }

        /// <summary>Antal inledda försök (nollställs i ResetAttempts).</summary>
        public int Attempts { get; private set; }

        /// <summary>True = nästa försök riktar sig till urlAddressen.</summary>
        public bool PreferUrlAddress { get; private set; }

        /// <summary>True medan ett påbörjat steg pågår.
        /// <see cref="TryBegin"/> sätter till true, <see cref="Completed"/>
        /// tillbaka till false.</summary>
        public bool InFlight { get; set; }

        /// <summary>Tid för senaste påbörjade eller avslutade försök — mot
        /// intervallen i TryBegin.</summary>
        public double ReceiverStartTime { get; set; }

        /// <summary>Byte av adress? <paramref name="hasUrl"/> = en
        /// fallback-URL finns; <paramref name="lowBandwidth"/> = hoppar över
        /// hela fallbacken (returnerar alltid false).</summary>
        public static bool NextPreferUrl(int attempts, int fallbackAfter,
            bool hasUrl, bool current, bool lowBandwidth)
        {
            // Low bandwidth always targets the known address, whatever the attempt count.
            if (lowBandwidth)
            {
                return false;
            }
            // True only when current is false, so past the threshold the address alternates. With
            // fallbackAfter 3 and a URL, attempt 3 uses the URL, 4 the known address and 5 the URL
            // again.
            return attempts >= fallbackAfter && hasUrl && !current;
        }

        /// <summary>Påbörja ett reconnect om tiden för ett nytt försök har
        /// kommit. Räknar upp <see cref="Attempts"/>, ev. byter
        /// <see cref="PreferUrlAddress"/> och sätter <see cref="InFlight"/>.
        /// Returnerar true exakt när stegets kod ska köras; false om ett steg
        /// redan pågår.</summary>
        public bool TryBegin(NdiTimings t, double now, bool hasUrl, bool lowBandwidth)
        {
            if (now - ReceiverStartTime < t.ReconnectIntervalSeconds)
            {
                return false;
            }
            // Checked before the count and address preference are updated, so neither advances
            // while a step is still running.
            if (InFlight)
            {
                return false;
            }
            // The count rises on every call past the fast interval, even when the slow interval
            // then returns false.
            Attempts++;
            // Once MaxFastReconnectAttempts is exceeded, a step begins only after the longer
            // SlowReconnectIntervalSeconds since the last begin or completion.
            if (Attempts > t.MaxFastReconnectAttempts &&
                now - ReceiverStartTime < t.SlowReconnectIntervalSeconds)
            {
                return false;
            }
            PreferUrlAddress = NextPreferUrl(Attempts, t.UrlFallbackAfterAttempts,
                hasUrl, PreferUrlAddress, lowBandwidth);
            InFlight = true;
            ReceiverStartTime = now;
            return true;
        }

        /// <summary>Ett påbörjat steg har körts klart: nollställ InFlight och
        /// sätt starttiden till nu.</summary>
        public void Completed(double now)
        {
            InFlight = false;
            ReceiverStartTime = now;
        }

        /// <summary>Nollställ antalet försök.</summary>
        public void ResetAttempts()
        {
            Attempts = 0;
        }

        /// <summary>Nyupptäckt källa: är den inte redan live nollställs
        /// försöken. Returnerar true om återanslutningen ska startas.</summary>
        public bool ShouldReconnectOnRediscovery(SourceStatus status)
        {
            // A live source keeps its attempt count and is not reconnected.
            if (status == SourceStatus.Active)
                return false;
            Attempts = 0;
            return true;
        }
    }
}
