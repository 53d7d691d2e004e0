// Test helper: runs a program's entry point in this process and answers its dialogs as a person
// would, clicking the buttons named in the first argument ("Yes,OK") in turn.
// Usage: DialogHost.exe ANSWERS PROGRAM.exe [ARGUMENTS...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

static class DialogHost
{
    static int Main(string[] args)
    {
        var answers = new Queue<string>(args[0].Split(','));
        var timer = new Timer { Interval = 200 };
        timer.Tick += delegate
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                Button button = answers.Count == 0 ? null : form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == answers.Peek());
                if (button == null) continue;
                Console.WriteLine("answered " + answers.Dequeue());
                button.PerformClick();
                return;
            }
        };
        timer.Start();
        return (int)Assembly.LoadFrom(args[1]).EntryPoint.Invoke(null, new object[] { args.Skip(2).ToArray() });
    }
}
