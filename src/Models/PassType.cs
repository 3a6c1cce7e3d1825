namespace TelnoLio.IKS.Models
{
    /// <summary>
    /// Типы пропусков
    /// </summary>
    public static class PassType
    {
        /// <summary>
        /// Постоянный
        /// </summary>
        public const int Permanent = 1;
        /// <summary>
        /// Временный
        /// </summary>
        public const int Temporary = 2;
        /// <summary>
        /// Разовый
        /// </summary>
        public const int OneTime = 4;
    }
}
