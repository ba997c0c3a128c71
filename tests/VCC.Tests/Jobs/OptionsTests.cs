using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VCC.UI;
using Xunit;
using Xunit.Abstractions;

namespace VCC.Tests.Jobs
{
    public class OptionsTests
    {
        readonly ITestOutputHelper o;
        public OptionsTests(ITestOutputHelper o) { this.o = o; }

        string D()
        {
            var t = typeof(PadNav);
            string s = "";
            foreach (var f in new[] { "_haveFocus", "_focus", "_move", "_activate", "_last" })
            {
                var v = t.GetField(f, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                if (v is System.Collections.ICollection c) v = c.Count;
                s += f + "=" + v + " ";
            }
            return s + " On=" + PadNav.On + " using=" + VCC.Core.PadBinds.Using;
        }

        [Fact]
        public void Debug()
        {
            Play.Run("/pad", "/button leftTrigger+buttonNorth", "vcc ui guide");
            o.WriteLine(D());
            Play.Run("/button dpad/down");
            o.WriteLine(D());
            Play.Run("/button dpad/down");
            o.WriteLine(D());
            Play.Run("/button buttonSouth");
            o.WriteLine(D());
            o.WriteLine(string.Join("\n", EngineLoop.Screen.Where(d => d.Kind.StartsWith("Toggle")).Select(d => d.Kind + " " + d.Text)));
        }
    }
}
