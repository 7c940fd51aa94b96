/*
 * Declares the contract for a quantity task: run from a template, calculate, build a report, and
 * expose its results.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelvaRex.App.Cost.Quantity.Task
{
    interface ITask
    {
        void Run(string templatePath);
        void GetRevitInstance();
        void Calc();
        void GenerateReport();
        bool GetIsCanCancel();
        string GetReportName();
        List<Calc.CalcResult> GetCalcResults();
    }
}
