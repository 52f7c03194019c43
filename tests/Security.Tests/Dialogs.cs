using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary> Agit sur la prochaine fenêtre modale qui s'ouvre (dans la boucle de messages de ShowDialog), jusqu'à Dispose. </summary>
    static class Dialogs
    {
        public static IDisposable WhenShown(Func<Form, bool> match, Action<Form> act)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (form == null) return;
                timer.Stop();
                timer.Dispose();
                act(form);
            };
            timer.Start();
            return timer;
        }

        public static bool IsMessageBox(Form form)
        {
            return form.GetType().Name == "MessageBoxForm";
        }

        public static Control Find(this Form form, string name)
        {
            return form.Controls.Find(name, true).Single();
        }

        /// <summary> Tape le texte dans le champ nommé (les touches que le champ reçoit du clavier). </summary>
        public static void Type(this Form form, string name, string text)
        {
            var box = form.Find(name);
            var press = typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var c in text)
                press.Invoke(box, new object[] { new KeyPressEventArgs(c) });
        }

        public static void Key(this Form form, string name, Keys key)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form.Find(name), new object[] { new KeyEventArgs(key) });
        }

        public static void Press(this Form form, string name)
        {
            ((Button)form.Find(name)).PerformClick();
        }
    }
}
