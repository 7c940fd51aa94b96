/*
 * Runs the IntelligenceCode and MaterialDef commands end to end against the stubbed host, checks
 * their effect on the loaded model, and calls the assembly-resolve handler that _Initialize
 * registers. Run opens the model and hooks Windows Forms idle, so the test drives the modal form a
 * command shows once and then closes it. It also captures the console, where TaskDialog messages
 * land. GlobalSet.User is static, and the command tests set it first, since the commands fail
 * without a logged-in user.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaRex.App.Cost;
using PelvaRex.App.Cost.Pretreatment.IntelligenceCode;
using PelvaRex.App.Cost.Pretreatment.MaterialSet;
using PelvaRex.EndPoint;
using PelvaRex.RevitTools.SingleDoc;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Forms;
using Xunit;

namespace PelvaRex.Tests
{
    public class CommandTests
    {
        private static readonly string ModelPath = Path.Combine(Path.GetDirectoryName(typeof(CommandTests).Assembly.Location), "model.json");

        /// <summary>
        /// Runs the command on the model as the host does; drive gets the form the command opens,
        /// which is closed afterwards. Returns what the command printed through TaskDialog.
        /// </summary>
        private static string Run(IExternalCommand command, string modelPath, Action<Form> drive, out Result result, out Document doc)
        {
            var app = new Autodesk.Revit.ApplicationServices.Application();
            doc = app.OpenDocumentFile(modelPath);
            var uiApp = new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
            bool driven = false;
            // Application.Idle fires while the modal form's message loop waits, which is when the
            // form is in OpenForms. Idle keeps firing, so driven lets the drive action run once.
            // With no form open the handler does nothing.
            EventHandler idle = (s, e) =>
            {
                var form = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (form == null || driven) return;
                driven = true;
                drive(form);
                form.Close();
            };
            var output = new StringWriter();
            // The previous writer is kept so finally can restore the console and unhook idle even
            // when the command throws.
            var stdout = Console.Out;
            Console.SetOut(output);
            System.Windows.Forms.Application.Idle += idle;
            try
            {
                string message = string.Empty;
                result = command.Execute(new ExternalCommandData { Application = uiApp }, ref message, new ElementSet());
            }
            finally
            {
                System.Windows.Forms.Application.Idle -= idle;
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        /// <summary>
        /// Reads the type's 构件分类编码 text, the value the IntelligenceCode run is checked against.
        /// </summary>
        private static string Code(Document doc, int typeId) =>
            _Parameter.GetStringParameter(doc.GetElement(new ElementId(typeId)), "构件分类编码");

        [Fact]
        public void IntelligenceCode_CodesMatchedTypesFromMaterialDefOnOk()
        {
            GlobalSet.User = new User();
            TreeNode rest = null;
            Run(new IntelligenceCode(), ModelPath, form =>
            {
                var codeForm = (IntelligenceCodeForm)form;
                // The last root node is kept before OK so its children can be checked after the
                // form closes. Types 108 and 110 end up under 未匹配, while 102, 106 and 101 get
                // codes.
                rest = codeForm.treeView1.Nodes.Cast<TreeNode>().Last();
                codeForm.btnOK.PerformClick();
            }, out Result result, out Document doc);

            Assert.Equal(Result.Succeeded, result);
            Assert.Equal("010504", Code(doc, 102));
            Assert.Equal("010807", Code(doc, 106));
            Assert.Equal("010401", Code(doc, 101));
            Assert.Equal("未匹配", rest.Text);
            Assert.Equal(new[] { 108, 110 }, rest.Nodes.Cast<TreeNode>().Select(n => ((App.Cost.Pretreatment.FastCode.MyTreeNode)n.Tag).ElType.Id.IntegerValue).OrderBy(i => i));
        }

        [Fact]
        public void IntelligenceCode_UncheckedTypesKeepTheirCode()
        {
            GlobalSet.User = new User();
            Run(new IntelligenceCode(), ModelPath, form =>
            {
                var codeForm = (IntelligenceCodeForm)form;
                // Every second-level node under the first root is unchecked, so after OK types 102
                // and 106 keep an empty code: unchecked nodes are not written.
                foreach (TreeNode node in codeForm.treeView1.Nodes[0].Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()))
                {
                    node.Checked = false;
                }
                codeForm.btnOK.PerformClick();
            }, out Result result, out Document doc);

            Assert.Equal(Result.Succeeded, result);
            Assert.Equal("", Code(doc, 102));
            Assert.Equal("", Code(doc, 106));
        }

        [Fact]
        public void MaterialDef_SavedRowsAreReadByGetMaterialInfo()
        {
            GlobalSet.User = new User();
            Run(new MaterialDef(), ModelPath, form =>
            {
                var defForm = (MaterialDefForm)form;
                Assert.Equal(new[] { "所有楼层", "1F", "2F" }, defForm.lstLevel.Items.Cast<string>());
                Assert.Contains("混凝土墙", defForm.lstComponent.Items.Cast<string>());
                // The grid's rows are replaced by two: a 1F mortar row for 矩形柱 and 砌体墙, and a 所有楼层
                // concrete row for 矩形梁. The columns are level, components, concrete type and
                // grade, then mortar type and grade.
                var dt = (DataTable)defForm.dgvMaterialDef.DataSource;
                dt.Rows.Clear();
                dt.Rows.Add("1F", "矩形柱,砌体墙", "", "", "水泥砂浆", "M5");
                dt.Rows.Add("所有楼层", "矩形梁", "商品混凝土", "C30", "", "");
                defForm.btnSave.PerformClick();
            }, out Result result, out Document doc);

            Assert.Equal(Result.Succeeded, result);
            // Wall 1001 on 1F takes the 1F row's mortar. Beam 1004 takes the 所有楼层 row and still
            // reports its own level, 2F.
            var wall = new Tools().GetMaterialInfo(doc.GetElement(new ElementId(1001)));
            Assert.Equal(new[] { "com", "1F", "水泥砂浆", "M5" }, new[] { wall.Type, wall.Level, wall.MortarType, wall.MortarGrade });
            var beam = new Tools().GetMaterialInfo(doc.GetElement(new ElementId(1004)));
            Assert.Equal(new[] { "2F", "商品混凝土", "C30" }, new[] { beam.Level, beam.ConcreteType, beam.ConcreteGrade });

            int rows = 0;
            // A second run on the same model path shows the two saved rows, so Save keeps them
            // beyond the first document.
            Run(new MaterialDef(), ModelPath, form => rows = ((DataTable)((MaterialDefForm)form).dgvMaterialDef.DataSource).Rows.Count, out result, out doc);
            Assert.Equal(2, rows);
        }

        [Theory]
        [InlineData(typeof(IntelligenceCode))]
        [InlineData(typeof(MaterialDef))]
        public void Commands_FailWithTheirCheckMessages(Type commandType)
        {
            // With no user, both commands stop at the login check and print "提示: 请先登录" through
            // TaskDialog.
            GlobalSet.User = null;
            bool opened = false;
            string output = Run((IExternalCommand)Activator.CreateInstance(commandType), ModelPath, f => opened = true, out Result result, out _);
            Assert.Equal(Result.Failed, result);
            Assert.Contains("提示: 请先登录", output);

            // A model whose types carry no "构件分类编码".
            string path = Path.Combine(Path.GetTempPath(), "nocode.json");
            // The temp model holds one wall type without 构件分类编码, so once a user is set the
            // parameter check fails instead.
            File.WriteAllText(path, "{ \"levels\": [ { \"id\": 1, \"name\": \"1F\", \"elevation\": 0 } ], "
                + "\"types\": [ { \"id\": 101, \"class\": \"WallType\", \"category\": \"OST_Walls\", \"family\": \"基本墙\", \"name\": \"砌体墙\" } ], "
                + "\"elements\": [ { \"id\": 1001, \"class\": \"Wall\", \"category\": \"OST_Walls\", \"type\": 101, \"level\": 1 } ] }");
            GlobalSet.User = new User();
            output = Run((IExternalCommand)Activator.CreateInstance(commandType), path, f => opened = true, out result, out _);
            Assert.Equal(Result.Failed, result);
            Assert.Contains("提示: 找不到类型参数\"构件分类编码\"，请先添加", output);
            // opened is shared by both runs, so this shows that neither failure opened a form.
            Assert.False(opened);
        }

        [Fact]
        public void AssemblyResolver_LoadsDllBesidePelvaRex()
        {
            // Mono finds a dll beside the calling assemblies by itself, so the runtime never asks here;
            // the handler RegistEvent put on AppDomain.AssemblyResolve is called as the runtime would.
            string dir = Path.GetDirectoryName(typeof(GlobalSet).Assembly.Location);
            if (!File.Exists(Path.Combine(dir, "ResolveProbe.dll")))
            {
                // The probe assembly, with one empty module, is written once beside PelvaRex, so a
                // real file exists there to be resolved.
                var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ResolveProbe"), AssemblyBuilderAccess.Save, dir);
                builder.DefineDynamicModule("ResolveProbe", "ResolveProbe.dll");
                builder.Save("ResolveProbe.dll");
            }
            _Initialize.RegistEvent(new UIApplication(new Autodesk.Revit.ApplicationServices.Application()));
            // The delegate behind AssemblyResolve is read through a non-public instance field, so
            // the handler declared by _Initialize can be picked out from any others and called
            // directly.
            var field = typeof(AppDomain).GetField("AssemblyResolve", BindingFlags.Instance | BindingFlags.NonPublic);
            var handler = ((ResolveEventHandler)field.GetValue(AppDomain.CurrentDomain)).GetInvocationList().Single(d => d.Method.DeclaringType == typeof(_Initialize));

            // Both the full display name and the bare name resolve to the file beside PelvaRex,
            // while a name with no such file gives null.
            foreach (string name in new[] { "ResolveProbe, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", "ResolveProbe" })
            {
                var assembly = (Assembly)handler.DynamicInvoke(null, new ResolveEventArgs(name));
                Assert.Equal(Path.Combine(dir, "ResolveProbe.dll"), assembly.Location);
            }
            Assert.Null(handler.DynamicInvoke(null, new ResolveEventArgs("NotBeside, Version=1.0.0.0")));
        }
    }
}
