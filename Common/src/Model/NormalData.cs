/*
 * Nests the action-type enum in a static class, so callers write NormalData.ActionType.
 */
namespace Common.Model
{
    public static class NormalData
    {
        /// <summary>
        /// 操作类型
        /// </summary>
        public enum ActionType
        {
            Type0 = 0,
            Type1 = 1,
            Type2 = 2,
            Type3 = 3,
        }
    }
}
