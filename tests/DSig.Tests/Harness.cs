using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using com.DraneBex.XML.DSig;

namespace DSig.Tests
{
    /// <summary>
    /// The tests start this as a child: "DSig.Tests.exe ACTION ARGS...". It runs the program as
    /// FormSigner.Main does, and Load parses this process's arguments (it ignores ACTION). Once the
    /// window shows, it prints it, does ACTION and closes it if it is still open. Every message box
    /// is printed and closed. The exit code is the program's.
    /// </summary>
    static class Harness
    {
        static void Main(string[] args)
        {
            Timer boxes = new Timer { Interval = 100 };
            boxes.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Console.WriteLine("box: " + box.Text + " | " + box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                    box.Close();
                }
            };
            boxes.Start();
            FormSigner form = new FormSigner();
            form.Shown += delegate
            {
                // Mono raises Shown also for a form that Load closed.
                if (form.IsDisposed)
                    return;
                Act(form, args[0].Split(':'));
                Console.WriteLine("open: " + !form.IsDisposed);
                if (!form.IsDisposed)
                    form.Close();
            };
            Application.Run(form);
            Environment.Exit((int)typeof(FormSigner).GetField("result", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        }

        static void Act(FormSigner form, string[] action)
        {
            ListView list = (ListView)form.Controls["listViewCertificates"];
            Console.WriteLine("title: " + form.Text);
            Console.WriteLine("link: " + ((LinkLabel)form.Controls["linkLabel1"]).Links[0].LinkData);
            foreach (ListViewItem item in list.Items)
                Console.WriteLine("item: " + item.Text + " | " + item.SubItems[1].Text + " | " + item.ImageIndex);
            Console.WriteLine("sign enabled: " + form.Controls["buttonSign"].Enabled);
            Console.WriteLine("debug visible: " + form.Controls["buttonDebug"].Visible);
            switch (action[0])
            {
                case "status":
                    foreach (ListViewItem item in list.Items)
                    {
                        item.Selected = true;
                        Console.WriteLine("status: " + ((StatusBar)form.Controls["statusBar1"]).Panels[0].Text);
                    }
                    break;
                case "view":
                    list.Items[int.Parse(action[1])].Selected = true;
                    Handler(form, "listViewCertificates_DoubleClick");
                    break;
                case "sign":
                    if (action.Length > 1)
                        list.Items[int.Parse(action[1])].Selected = true;
                    // The licence check disables the button, so the handler is called itself.
                    Handler(form, "buttonSign_Click");
                    break;
                case "cancel":
                    ((Button)form.Controls["buttonCancel"]).PerformClick();
                    break;
                case "debug":
                    ((Button)form.Controls["buttonDebug"]).PerformClick();
                    break;
            }
        }

        static void Handler(FormSigner form, string name)
        {
            typeof(FormSigner).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
        }
    }
}
