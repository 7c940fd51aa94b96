namespace PelvaRex.App.Cost.Pretreatment.DecorationPlace
{
    /// <summary>
    /// 布置时选中的做法
    /// </summary>
    internal class PracticeInfo
    {
        /// <summary>
        /// 做法ID（Practice.id），布置的构件命名为 bf_Decorate_ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 做法颜色值（ARGB）
        /// </summary>
        public int ColorNumber { get; set; }
    }
}
