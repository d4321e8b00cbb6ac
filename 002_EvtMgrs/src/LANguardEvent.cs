/*
 * Holds one computer's scan summary as public counters, password-policy strings and a list of top
 * vulnerabilities; two helpers add up the vulnerability counts across the four severities and the
 * open dangerous TCP and UDP ports.
 */
using System;
using System.Collections.Generic;

namespace EvtMgrs
{
    /// <summary>
    /// Marked serializable, so instances can pass through the runtime's binary serialization.
    /// </summary>
    [Serializable]
    public class LANguardEvent
    {
        public int highVulnerabilities = 0;
        public int mediumVulnerabilities = 0;
        public int lowVulnerabilities = 0;
        public int potentialVulnerabilities = 0;
        public int missingServicePacks = 0;
        public int missingPatches = 0;
        public int openTCPDangerousPorts = 0;
        public int openUDPDangerousPorts = 0;
        public int passwordMinimunLength = 0;
        public int passwordMinimumAge = 0;
        public int passwordMaximumAge = 0;
        public int installedApplications = 0;
        public int unauthorizedApplications = 0;
        public int antivirusApplications = 0;
        public int antivirusApplicationsUpToDate = 0;
        public int successAudit = 0;
        public int failureAudit = 0;

        /// <summary>
        /// Text defaults stand in until the fields are set.
        /// </summary>
        public string computer = "N/A";
        public string passwordForceLogoff = "never force";
        public string passwordHistory = "no history";

        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public List<string> topTenVulnerabilities = new List<string>();

        public LANguardEvent()
        {
            
        }

        public int GetNumberOfVulnerabilities()
        {
            // Example: high 2, medium 3, low 0 and potential 1 give 6.
            return highVulnerabilities + mediumVulnerabilities +
                lowVulnerabilities + potentialVulnerabilities;
        }

        public int GetNumberOfDangerousPorts()
        {
            return openTCPDangerousPorts + openUDPDangerousPorts;
        }
    }
}
