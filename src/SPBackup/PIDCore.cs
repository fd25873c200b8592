/*
 * Forwards license values and enum constants from the PID.PIDCore namespace under the nested names
 * that forms use. The property reads through to the global license values on every access, so it
 * reflects their current state, while the constants are fixed enum members.
 */
namespace SPBackup
{
    /// <summary>
    /// 画面から PIDCore.～ で参照するライセンス情報（PID.PIDCore）の窓口
    /// （using PID; では入れ子の名前空間 PID.PIDCore を PIDCore と書けないため）
    /// </summary>
    internal static class PIDCore
    {
        internal static class GlobalPIDValues
        {
            internal static PID.PIDCore.PIDValues pidValues
            {
                get { return PID.PIDCore.GlobalPIDValues.pidValues; }
            }
        }

        internal static class LIC_EDITION
        {
            internal const PID.PIDCore.LIC_EDITION FREE = PID.PIDCore.LIC_EDITION.FREE;
            internal const PID.PIDCore.LIC_EDITION PROFESSIONAL = PID.PIDCore.LIC_EDITION.PROFESSIONAL;
            internal const PID.PIDCore.LIC_EDITION PROFESSIONAL_2 = PID.PIDCore.LIC_EDITION.PROFESSIONAL_2;
        }

        internal static class LIC_STATUS
        {
            internal const PID.PIDCore.LIC_STATUS EXPIRED = PID.PIDCore.LIC_STATUS.EXPIRED;
        }
    }
}
