/*
 * Tree node that pairs a display name and a code with a Revit element type and keeps a list of
 * child nodes for building a hierarchy.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelvaRex.App.Cost.Pretreatment.FastCode
{
    public class MyTreeNode
    {
        public string Name { get; set; }

        public string Code { get; set; }

        public ElementType ElType { get; set; }

        public List<MyTreeNode> Childs { get; set; }

        public MyTreeNode(string name, ElementType elType)
        {
            Name = name;
            // The code is read from a named string parameter in the type's Data group; the other
            // constructor takes the code directly instead.
            Code = PelvaRex.RevitTools.SingleDoc._Parameter.GetStringParameter(elType, "构件分类编码", new List<BuiltInParameterGroup> { BuiltInParameterGroup.PG_DATA });
            ElType = elType;
            Childs = new List<MyTreeNode>();
        }

        public MyTreeNode(string name, ElementType elType, string code)
        {
            Name = name;
            Code = code;
            ElType = elType;
            Childs = new List<MyTreeNode>();
        }
    }


}
