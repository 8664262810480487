    /*
     * Maps each MessageCode to user-facing text about registration status and how to register.
     * Several messages splice in Config.ApplicationName, and the trial message adds the trial
     * expiration date from AvailableImages.Singleton. The private constructor blocks instances, so
     * callers go through the static GetMessage.
     */
    namespace MelvoVio.TrafficEdgeBusiness.Data
    {
        /// <summary>
        /// This class lets the user specify the message to be displayed
        /// </summary>
        public sealed class TrafficEdgeMessage
        {
            /// <summary>
            /// Contructor
            /// </summary>
            private TrafficEdgeMessage()
            {

            }

            /// <summary>
            /// Builds the text anew on each call, so the application name and trial date reflect
            /// their values at call time. Line breaks are written as \n inside the strings.
            /// </summary>
            public static string GetMessage(MessageCode messageCode)
            {
                switch (messageCode)
                {
                    case MessageCode.RegStatusRegistered:
                        return Config.ApplicationName + " registered";
                    case MessageCode.RegStatusTrial:
                        // The composite format prints the same date four times: abbreviated day
                        // name, full month name, zero-padded two-digit day, then four-digit year,
                        // using the current culture. The \n puts the date on its own line.
                        return "Trial period expires on\n" + 
                            string.Format("{0:ddd} {0:MMMM} {0:dd}, {0:yyyy}", AvailableImages.Singleton.TrialExpiration);
                    case MessageCode.RegStatusExpired:
                        return "Trial has expired\nPlease register";
                    case MessageCode.RegStatusNotRegistered:
                        return Config.ApplicationName + " not registered";
                    case MessageCode.RegDescCode:
                        return "Please enter a valid registration code " +
                            "received from purchasing online from one of our distribution channels" +
                            " and select 'Register'";
                    case MessageCode.RegDescWeb:
                        return "Please select 'Continue' to browse to a website where you can quickly purchase " + Config.ApplicationName + 
                            " and immediately receive a registration code.";
                    case MessageCode.RegDescEmail:
                        return "Please enter your e-mail address and select 'Send'. We will send you a link where you can register.";
                    case MessageCode.RegDescRegistered:
                        // The leading space on the next line keeps the words separated.
                        return "If you have enjoyed using " + Config.ApplicationName +
                            " please visit: http://www.mobileapps.example/ to download and install other Windows Mobile applications over the air.";
                    case MessageCode.PreviousInstall:
                        return "If you have installed " + Config.ApplicationName + " on a earlier registered version, please select 'Sync My List' to " +
                            "automatically register this version.";
                    // Codes without a case return null, so a caller must check the result before
                    // showing it.
                    default:
                        return null;
                }
            }
        }
    }
