namespace Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand.CommonFunc
{
    /// <summary>
    /// 列表显示类型
    /// </summary>
    public enum ShowListType
    {
        /// <summary>
        /// 单据列表
        /// </summary>
        Bill = 3
    }
}
