// Stand-in for the application's assembly that the loader hands to DisableHSW.Patch: it holds only
// what the patch looks up, not the application itself.
using System;

namespace Providers {
    public class LifecycleProvider {
        public bool IsHSWDismissed { get; set; }
        public string Location;

        public void ProcessLifecycleLocationUpdate(string location) {
            if (location == null) return;
            Location = location;
        }
    }
}

namespace Actions {
    public class PromptActions {
        public class Confirm {
            public void Run() {
                Console.WriteLine("Health and safety prompt confirmed.");
            }
        }
    }
}
