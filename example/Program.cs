/*
 * Runs one scripted pass through the supply-demand report in a single login context. Seed fills
 * that context's database, then the console opens the report and its filter. The OK click raises a
 * question, which is answered Yes, and the report's first row then drives the QueryMtrlDetail
 * operation. Each step prints what the views expose, ending with the show parameter of the last
 * form opened.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Report;
using StandIn;

namespace Example
{
    /// <summary>
    /// Plays the platform's part for one flow: the material supply-demand summary report opens
    /// with its filter, the user clicks OK, collects the run's data and opens the material detail.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Permission item id written for both report forms in Seed.
        /// </summary>
        private const string ViewItemId = "6e44119a58cb4a8e86f6c385e14a17ad";

        public static void Main()
        {
            // Each Context opens its own in-memory database, so Seed and every later step must use
            // this same ctx, or they find empty tables.
            Context ctx = new Context(1001, 100);
            Seed(ctx);

            FormView console = FormView.Console(ctx);
            ReportView report = (ReportView)console.Open("PLN_MtrlSupplyDemandRpt");
            FilterView filter = report.Filter;
            Console.WriteLine("Opened {0} with its filter {1}", report.Entry.Id, filter.Entry.Id);
            Console.WriteLine("Filter defaults to the newest run: bill number {0}, compute id {1}",
                filter.Model.GetValue("FMrpBillNo"), filter.Model.GetValue("FComputeId"));

            filter.ClickButton("FBTNOK");
            // Last takes the newest message and throws if no message was shown.
            Message question = filter.Messages.Last();
            Console.WriteLine("OK clicked; the filter asks ({0}): {1}", question.Kind, question.Text);
            Console.WriteLine("Answering Yes");
            question.Answer(MessageBoxResult.Yes);
            Console.WriteLine("Collection service ran; notice: {0}", filter.Messages.Last().Text);
            Console.WriteLine("Filter closed: {0}; report shown: {1}; report compute id: {2}", filter.IsClosed, report.IsShown,
                report.ReportModel.FilterParameter.CustomFilter["ComputeId"]);

            // Row 0 is the single row that Seed puts into PLN_MtrlSupplyDemandRpt.
            report.ReportModel.CurrentRows["FList"] = 0;
            Console.WriteLine("First row made current; running QueryMtrlDetail");
            report.DoOperation("QueryMtrlDetail");
            // The cast throws if the last form shown was opened with another parameter type.
            SysReportShowParameter shown = (SysReportShowParameter)report.Shown.Last().Parameter;
            Console.WriteLine("Form shown: {0} ({1}, filter shown: {2})", shown.FormId, shown.OpenStyle.ShowType, shown.IsShowFilter);
            foreach (var parameter in shown.CustomParams)
            {
                Console.WriteLine("  {0} = {1}", parameter.Key, parameter.Value);
            }
        }

        /// <summary>
        /// Organisations, two finished MRP runs with their log rows, the view rights and one
        /// report row.
        /// </summary>
        private static void Seed(Context ctx)
        {
            // Org 100's function list "101,103" reads back through CurrentOrganizationInfo as the
            // ids 101 and 103.
            Database.Execute(ctx, "INSERT INTO ORG_Organizations VALUES (100, '100', 'Main plant', '101,103'), (101, '101', 'Branch', '103')");
            Database.Execute(ctx, "INSERT INTO T_SEC_USERORG VALUES (1001, 100), (1001, 101)");
            Database.Execute(ctx, "INSERT INTO PLN_MRPCALCBILL VALUES ('c-2026-11', 'MRP000011', '3', 1, '0', '2026-11-30'), ('c-2026-12', 'MRP000012', '3', 1, '0', '2026-12-10')");
            Database.Execute(ctx, "INSERT INTO PLN_MRPLOG (FCOMPUTEID) VALUES ('c-2026-11'), ('c-2026-12')");
            // One permission row per report form, both with the same item id under org 100.
            foreach (string formId in new[] { "PLN_MtrlSupplyDemandRpt", "PLN_MtrlSupplyDemandDetailRpt" })
            {
                Database.Execute(ctx, "INSERT INTO T_SEC_PERMISSION VALUES (1001, @FormId, @ItemId, 100)",
                    new SqlParam("@FormId", KDDbType.String, formId), new SqlParam("@ItemId", KDDbType.String, ViewItemId));
            }
            Database.Execute(ctx, "INSERT INTO PLN_MtrlSupplyDemandRpt VALUES ('M-001', 'Bearing', '6204', 0)");
        }
    }
}
