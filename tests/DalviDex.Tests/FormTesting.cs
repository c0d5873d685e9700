using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DalviDex.Tests
{
    /// <summary>What the form tests share: the programs' private members, their windows' texts, and waiting on the message loop.</summary>
    internal static class FormTesting
    {
        internal const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>Calls a method by name and argument count on an object, or a static one on a Type; its own exception is thrown as it was.</summary>
        internal static object Call(object target, string name, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            try { return type.GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
        internal static T Get<T>(object target, string name) { var f = target.GetType().GetField(name, All); return (T)(f != null ? f.GetValue(target) : target.GetType().GetProperty(name, All).GetValue(target)); }
        internal static IEnumerable<Control> Descendants(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x))); }
        /// <summary>Every text of a window, a Mono message box's own text first.</summary>
        internal static string Texts(Control c) { var box = c.GetType().GetField("msgbox_text", All); return (box != null ? box.GetValue(c) + "|" : "") + string.Join("|", c.Controls.Cast<Control>().Select(x => x.Text + Texts(x))); }
        internal static void Pump(Func<bool> until, int seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (!until() && clock.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(until(), "timed out");
        }
    }
}
