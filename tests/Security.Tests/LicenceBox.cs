using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Answers modal boxes as a person would: a Windows Forms timer on the calling thread
// ticks inside the modal loop and hands each open form to the answer.
public static class LicenceBox
{
    public static T Answer<T>(Func<T> action, Action<Form> answer)
    {
        using (Timer timer = new Timer { Interval = 100 })
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f.Visible) answer(f);
            };
            timer.Start();
            return action();
        }
    }

    // Runs create (e.g. () => new DigitalSigner(SoftToken.Module)); the "NDigitSign key
    // incorrect." box must show, and is closed.
    public static T Dismiss<T>(Func<T> create)
    {
        bool shown = false;
        T result = Answer(create, f =>
        {
            if (f.Text == "Wrong Key") { shown = true; f.Close(); }
        });
        Assert.True(shown, "the licence box did not show");
        return result;
    }
}
