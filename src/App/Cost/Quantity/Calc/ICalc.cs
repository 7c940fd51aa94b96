/*
 * Contract for per-element calculators: Start returns all quantity results for one element.
 */
using System.Collections.Generic;

namespace PelvaRex.App.Cost.Quantity.Calc
{
    /// <summary>
    /// 构件算量接口
    /// </summary>
    interface ICalc
    {
        List<CalcResult> Start();
    }
}
