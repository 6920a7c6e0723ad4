namespace ServiceLib.Fennenor.Account
{
    /// <summary>
    /// The shared Fennenor account/freshness plane: every caller uses the same service instance.
    /// </summary>
    public static class FennenorAccountPlane
    {
        private static readonly object _gate = new();
        private static FennenorAccountService? _shared;

        /// <summary>
        /// The one Fennenor plane, memoised: the first caller's configDir wins and every later
        /// caller receives the existing plane. ResetForTests is the sole swap path.
        /// </summary>
        public static FennenorAccountService Shared(string configDir)
        {
            // Lock-free read for the common case once the plane exists; Volatile.Read makes sure a
            // reader sees a fully published instance.
            var cached = Volatile.Read(ref _shared);
            if (cached is not null)
            {
                return cached;
            }

            lock (_gate)
            {
                // The first caller creates it.
                _shared ??= FennenorAccountService.CreateDefault(configDir);
                return _shared;
            }
        }

        /// <summary>Swap (or clear) the shared plane.</summary>
        public static void ResetForTests(FennenorAccountService? svc = null)
        {
            lock (_gate)
            {
                // Passing null clears the plane, so the next Shared call creates a new one from
                // its configDir.
                _shared = svc;
            }
        }
    }
}
