/*
 * Test plumbing with process-wide static state, which is why the assembly attribute turns off
 * parallel test runs. T points the app's data root at a per-run temp folder and puts stub programs
 * on PATH. It also offers reflection helpers for private members, plus fixtures that save an
 * enterprise and open its workbench. Modal runs a UI-thread timer that answers modal windows
 * raised by the code under test. A test calls T.Init before touching Store, Modal.Reset before
 * opening dialogs, and Modal.CloseAll when done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using GqDesk;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GqDesk.Tests
{
    /// 测试公用：临时数据根、私有成员、替用户点掉模态框。
    static class T
    {
        /// <summary>
        /// Eight hex characters of a fresh GUID name the folder. Being static readonly, it is fixed
        /// once and shared by every test class in the run.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "gq-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public static readonly string Repo = FindRepo();

        /// 在碰 Store 之前把数据根指到临时目录。Mono 编译一个方法时就会初始化它提到的 Store，
        /// 所以这里和调用方的构造函数都不直接提 Store，用到的放进 Prepare。
        public static void Init(Action then = null)
        {
            Environment.SetEnvironmentVariable("GQ_DATA_ROOT", Root);
            // 替身：explorer.exe 走 PATH；msedge.exe 链到 Pdf.EdgePath 在 Mono 下找的文件名与 Process.Start 真正执行的路径
            string stubs = Path.Combine(Repo, "stubs"), edge = Path.Combine(Root, "xdg", "Microsoft", "Edge", "Application");
            // The PATH and link setup runs once per process. After the first call PATH already
            // begins with the stubs folder, so later constructors go straight to Prepare.
            if (!(Environment.GetEnvironmentVariable("PATH") ?? "").StartsWith(stubs))
            {
                Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "xdg"));
                Directory.CreateDirectory(edge);
                // Two links point at one stub: one inside real nested folders, and one whose
                // single file name contains literal backslashes, since a backslash is an ordinary
                // filename character on Unix. -sf replaces an existing link, and WaitForExit waits
                // for ln to finish before any test runs.
                foreach (var link in new[] { Path.Combine(edge, "msedge.exe"), Path.Combine(Root, "xdg", "Microsoft\\Edge\\Application\\msedge.exe") })
                    System.Diagnostics.Process.Start("ln", "-sf \"" + Path.Combine(stubs, "msedge.exe") + "\" \"" + link + "\"").WaitForExit();
            }
            Prepare();
            if (then != null) then();
        }

        /// <summary>
        /// NoInlining keeps the references to Store and Rules inside this separate method, so they
        /// are not compiled into Init's body ahead of the environment changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Prepare()
        {
            Store.EnsureDirs();
            Rules.Load();
        }

        static string FindRepo()
        {
            // Climbs one folder per step from the test assembly's location. GetDirectoryName
            // yields null above the filesystem root, so the result is null when no ancestor holds
            // GqDesk.csproj.
            string d = Path.GetDirectoryName(typeof(T).Assembly.Location);
            while (d != null && !File.Exists(Path.Combine(d, "GqDesk.csproj"))) d = Path.GetDirectoryName(d);
            return d;
        }

        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static object Call(object o, string name, params object[] args)
        {
            // Passing a Type calls a static method with a null target. The first method matching
            // the name and parameter count is invoked, so same-arity overloads are picked in
            // reflection order, not by argument types. The TargetInvocationException wrapper is
            // removed so tests see the method's own exception.
            Type t = o as Type ?? o.GetType();
            foreach (var m in t.GetMethods(All))
                if (m.Name == name && m.GetParameters().Length == args.Length)
                    try { return m.Invoke(o is Type ? null : o, args); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
            throw new MissingMethodException(t.Name, name);
        }

        public static X Get<X>(object o, string field)
        {
            Type t = o as Type ?? o.GetType();
            return (X)t.GetField(field, All).GetValue(o is Type ? null : o);
        }

        /// 存档后像双击项目坞那样打开工作台。
        public static EnterpriseForm Open(Enterprise e)
        {
            // Saved first because the workbench is given only e.Id, not the object.
            Store.Save(e);
            var f = new EnterpriseForm(new MainForm(), e.Id);
            f.Show();
            return f;
        }

        /// 一家录齐三年数据、能过八条门槛的企业。
        public static Enterprise Sample(string name)
        {
            var e = Enterprise.New("admin");
            e.Name = name; e.Credit = "91130100MA0000000X"; e.RegDate = "2018-06-15";
            e.Field1 = "电子信息"; e.Field2 = "软件"; e.StaffTotal = 50; e.StaffTech = 10; e.Year = 2026; e.MainBiz = "工业软件";
            // Each year's R&D figures are fixed shares of that year's revenue. For 2025: person
            // 1700e4 × 0.05 = 85e4, direct 17e4, domestic 102e4.
            double[] rev = { 1000e4, 1300e4, 1700e4 }, net = { 500e4, 650e4, 850e4 };
            for (int i = 0; i < 3; i++)
                e.Fin.Add(new FinYear { Year = 2023 + i, MainRev = rev[i], TotalIncome = rev[i], NetAssets = net[i], RdPerson = rev[i] * 0.05, RdDirect = rev[i] * 0.01, RdDomestic = rev[i] * 0.06 });
            e.Ips.Add(new IpItem { Kind = "I", Name = "一种数据处理方法" });
            // i % 3 spreads the fifteen items over three years, five per year.
            for (int i = 0; i < 15; i++) e.Trans.Add(new TransItem { Year = 2023 + i % 3, Name = "成果" + i });
            foreach (var k in Calc.OrgCaps.Keys) e.Org[k] = Calc.OrgCaps[k];
            // Cost is 6% of the year's revenue (1700e4 × 0.06 = 102e4). The text fields use
            // newline-separated items and '|'-separated parts.
            e.Rds.Add(new RdItem { Year = 2025, Code = "RD01", Name = "数据平台研发", Cost = 1700e4 * 0.06, StartDate = "2025-01-01", EndDate = "2025-12-31", Leader = "张三", Members = 3, Budget = 100e4,
                KeyTech = "分布式调度\n增量计算", Innovation = "自适应分片\n冷热分层", Indicators = "吞吐|1万/秒|5万/秒|压测报告", Stages = "设计|2025-01|方案|设计书" });
            e.Rds.Add(new RdItem { Year = 2024, Code = "RD02", Name = "报表引擎研发", Cost = 1300e4 * 0.06, StartDate = "2024-01-01", EndDate = "2024-12-31", Leader = "李四", Members = 2 });
            e.Rds.Add(new RdItem { Year = 2023, Code = "RD03", Name = "采集网关研发", Cost = 1000e4 * 0.06 });
            e.Pss.Add(new PsItem { Year = 2025, Code = "PS01", Name = "数据平台", Income = 1200e4, RdCodes = "RD01" });
            e.Staff.Add(new StaffItem { Name = "张三", Post = "研发", Months = 12, ShareMap = "RD01:100" });
            for (int i = 0; i < 9; i++) e.Staff.Add(new StaffItem { Name = "工程师" + i, Months = 12, ShareMap = "RD02:100" });
            return e;
        }
    }

    /// 模态框代答：MessageBox 记下文字并按 Answer 关掉；其他窗体交给 Handle。
    static class Modal
    {
        public static readonly List<string> Said = new List<string>();
        public static DialogResult Answer = DialogResult.OK;
        public static Func<Form, bool> Handle;
        /// <summary>
        /// Created on the first Reset and never replaced. Later Reset calls only swap Said, Answer
        /// and Handle, which the single Tick handler reads each time it fires.
        /// </summary>
        static Timer timer;
        static readonly HashSet<Form> seen = new HashSet<Form>(), handled = new HashSet<Form>();

        public static void Reset(Func<Form, bool> handle = null)
        {
            Said.Clear(); Answer = DialogResult.OK; Handle = handle;
            if (timer != null) return;
            // A WinForms timer ticks on the UI thread whenever a message loop is pumping, and
            // ShowDialog runs one. So ticks keep arriving while the code under test is blocked in
            // a modal call.
            timer = new Timer { Interval = 150 };
            timer.Tick += delegate
            {
                var open = new List<Form>();
                foreach (Form f in Application.OpenForms) open.Add(f);
                foreach (var f in open)
                {
                    seen.Add(f);
                    if (!f.Visible || !f.Modal) continue;
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        // The text comes from the form's private msgbox_text field. Setting
                        // DialogResult ends its modal loop, so MessageBox.Show returns Answer to
                        // its caller.
                        Said.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                        f.DialogResult = Answer;
                    }
                    else if (Handle != null && handled.Add(f))
                    {
                        // 放到消息循环里做：处理时再弹的提示框，计时器还能接着代答
                        var h = Handle; var g = f;
                        f.BeginInvoke((MethodInvoker)delegate { h(g); });
                    }
                }
            };
            timer.Start();
        }

        /// 测试收尾：关掉开着的窗体，见过的一并释放——留给终结器的话，Mono 会在收尾时因布局报错而崩。
        public static void CloseAll()
        {
            foreach (Form f in new List<Form>(Application.OpenForms.Cast<Form>())) { f.Close(); f.Dispose(); }
            foreach (var f in seen) f.Dispose();
            seen.Clear(); handled.Clear(); Handle = null;
        }

        /// Mono 的文件对话框：把路径填进文件名框再点“打开/保存”。
        public static bool PickFile(Form f, string path)
        {
            ComboBox name = null; Button go = null;
            foreach (Control c in f.Controls)
            {
                // Only top-level controls are searched. The name box must be exactly ComboBox in
                // DropDown style, so any subclass is passed over.
                if (c is ComboBox && c.GetType() == typeof(ComboBox) && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown) name = (ComboBox)c;
                if (c is Button && (c.Text.Contains("Open") || c.Text.Contains("Save") || c.Text.Contains("打开") || c.Text.Contains("保存"))) go = (Button)c;
            }
            if (name == null || go == null) return false;
            name.Text = path; go.PerformClick();
            return true;
        }
    }
}
