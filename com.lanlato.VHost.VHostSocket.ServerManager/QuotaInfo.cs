namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    /// <summary>
    /// Both values are megabytes, converted from bytes by DiskQuota.getQuotaInfo.
    /// </summary>
    public struct QuotaInfo
    {
        /// <summary>
        /// unit with M
        /// </summary>
        public double TotalQuota;
        /// <summary>
        /// unit with M
        /// </summary>
        public double ExpendedQuota;
    }
}
