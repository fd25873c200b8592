// ライセンスライブラリ（PID）の代替（スタンドイン）です。メーカーのライブラリではありません。
// このマシンにはライセンスがなく、ライセンスサーバーにも届かないため、エディションは常に FREE
// （期限切れなし・期限なし）です。
using System;

namespace PID.PIDCore
{
    public enum LIC_EDITION
    {
        FREE,
        PROFESSIONAL,
        PROFESSIONAL_2,
        AFFILIATE
    }

    public enum LIC_STATUS
    {
        VALID,
        EXPIRED
    }

    public class PIDValues
    {
        public LIC_EDITION Edition = LIC_EDITION.FREE;
        public LIC_STATUS LicenceStatus = LIC_STATUS.VALID;
        public DateTime TermOfValidity = DateTime.MaxValue;

        public bool IsWithTimeLimit()
        {
            return this.TermOfValidity != DateTime.MaxValue;
        }
    }

    public static class GlobalPIDValues
    {
        public static PIDValues pidValues = new PIDValues();
    }

    public static class PIDCheck
    {
        /// <summary>
        /// このマシンのライセンス状態を返します。登録済みのライセンスはないため FREE です。
        /// </summary>
        public static PIDValues GetLicence()
        {
            return new PIDValues();
        }
    }
}
