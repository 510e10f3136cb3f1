// Stand-in for the app-server service that collects an MRP run's supply-demand data. The filters
// and reports name it by class and assembly for the loading form to run.
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm;
using StandIn;

namespace Kingdee.K3.MFG.PLN.App.Core
{
    /// <summary>
    /// Collects the supply-demand data of the compute id in the option.
    /// </summary>
    public class MtrlDSDataSumCalcService
    {
        /// <summary>
        /// Records the run's data as collected, so that the check finds it.
        /// </summary>
        public IOperationResult Execute(Context ctx, OperateOption option)
        {
            Database.Execute(ctx, "INSERT INTO T_PLN_MTRLDSDATA (FCOMPUTEID) VALUES (@ComputeId)",
                new SqlParam("@ComputeId", KDDbType.String, option.GetVariableValue("ComputeId")));
            return new OperationResult { IsSuccess = true };
        }
    }
}
