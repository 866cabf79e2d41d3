/*
 * Holds a license record: hardware ID, client name, UTC issue date, optional UTC expiry date and a
 * signature string.
 */
using System;

namespace DaltaZo.Services
{
    public class LicenseFileModel
    {
        public string HardwareId { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public DateTime IssueDateUtc { get; set; }
        public DateTime? ExpirationDateUtc { get; set; }
        public string Signature { get; set; } = string.Empty;
    }
}
