using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace CONTROL.Tests
{
    public class StartupRunTests
    {
        [Fact]
        public void WithoutFullElevationMainReturnsZeroAndWritesNoRunValue()
        {
            using (new Sandbox())
            {
                object code = Assembly.Load("CONTROL StartupRun").EntryPoint.Invoke(null, null);

                Assert.Equal(0, code);
                using (RegistryKey run = Registry.LocalMachine.OpenSubKey(Sandbox.RunKey))
                {
                    Assert.Null(run?.GetValue(Sandbox.RunValue));
                }
            }
        }
    }
}
