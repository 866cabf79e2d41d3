namespace DaltaZo.Services
{
    /// <summary>Gate for licensed features: a valid licence file for this machine.</summary>
    public static class LicenseGuard
    {
        public static bool IsActivated()
        {
            return Ce_0.FaHuXu(out _);
        }
    }
}
