/*
 * Chooses which quantity calculator handles a Revit element. The Config/SpecialType node from
 * config.xml under GlobalSet.ConfigPath is held in shared static state, so LoadSpecialTypeNode
 * must run before CreateCalcInstance, which throws while that node is null. Rooms go to
 * Virtual_Calc and elements whose name starts with bf_Decorate go to DecorationEntity_Calc. Other
 * elements go to an Entity class named after their runtime type if one exists, and Generic_Calc
 * handles everything else.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System;
using System.Data;
using System.IO;


namespace PelvaRex.App.Cost.Quantity.Calc
{
    class CalcFactory
    {        
        /// <summary>
        /// Shared by every call. It stays null until LoadSpecialTypeNode runs, and it is also null
        /// when config.xml has no Config/SpecialType node.
        /// </summary>
        static XmlNode SpecialTypeNode { get; set; }
        public static void LoadSpecialTypeNode()
        {
            string path = Path.Combine(GlobalSet.ConfigPath, "config.xml");

            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            SpecialTypeNode = doc.SelectSingleNode("Config/SpecialType");
        }

        public static ICalc CreateCalcInstance(Element element, DataTable dtTemplate)
        {            
            if (element == null)
                throw new Exception("element is null");  
            if (SpecialTypeNode == null)
                throw new Exception("specialtype xml node is null"); 

            if (element as Room != null)
            {
                return new Virtual.Virtual_Calc((Room)element, dtTemplate);
            }

            else if (element.Name.IndexOf("bf_Decorate") == 0 )
            {
                return new DecorationEntity.DecorationEntity_Calc(element, dtTemplate);
            }

            //返回Entity.Generic_Calc的类型对象。
            else
            {
                // A Pipe element, for example, yields the name
                // PelvaRex.App.Cost.Quantity.Calc.Entity.Pipe_Calc. Type.GetType with a name that
                // has no assembly part only searches the calling assembly and mscorlib.
                string className = "PelvaRex.App.Cost.Quantity.Calc.Entity." + element.GetType().Name + "_Calc";
                //Type.GetType为获取特定类型
                if (Type.GetType(className) != null)
                {
                    object[] args = { element, dtTemplate };
                    // The chosen class needs a constructor taking an Element and a DataTable, and
                    // the result is null if the class does not implement ICalc.
                    return Activator.CreateInstance(Type.GetType(className),args) as ICalc;
                }

                else
                    return new Entity.Generic_Calc(element, dtTemplate);
            }                       
        }        

        /// <summary>
        /// Under an IndexOf node the code is a substring match on the whole text, so "B" matches
        /// "A1,B2". Under an Equals node the text is split on commas and the code must equal an
        /// entry, so only "A1" or "B2" match. A null node, an empty code or any other node name
        /// gives false.
        /// </summary>
        static bool GetSpecialTypeCodeIsMath(XmlNode node, string code)
        {
            if (node == null)
                return false;
            if (string.IsNullOrEmpty(code))
                return false; 
        
            if (node.Name == "IndexOf")
            {
                return node.InnerText.Contains(code);
            }
            else if (node.Name == "Equals")
            {
                List<string> inputCodes = node.InnerText.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                return inputCodes.IndexOf(code) >= 0;
            }
            return false;       
        }      
    }
}
