namespace SPCommon
{
    /// <summary>
    /// 製品がバックアップするサイトの種類
    /// </summary>
    public static class Define
    {
        public const bool BKSiteGen = true;     // 一般サイト
        public const bool BKSitePer = true;     // 個人サイト
        public const bool BKSiteGrp = true;     // グループサイト
    }
}
