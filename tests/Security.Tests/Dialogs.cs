using System;
using System.Linq;
using System.Windows.Forms;

namespace Security.Tests
{
    /// <summary> Agit sur la prochaine fenêtre modale qui s'ouvre (boucle de messages de ShowDialog). </summary>
    static class Dialogs
    {
        public static void WhenShown(Func<Form, bool> match, Action<Form> act)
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
        }

        public static Control Find(this Form form, string name)
        {
            return form.Controls.Find(name, true).Single();
        }
    }
}
