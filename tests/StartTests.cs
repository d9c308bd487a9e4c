/*
 * Checks that Main with no licence returns 1, prints the unregistered message and machine code,
 * and keeps that stored machine code unchanged across runs and rejected -reg codes. Tool's two
 * registry values are saved first and restored in finally. The assembly attribute turns off
 * parallel tests, since all of them replace Console and this one edits the registry.
 */
using System;
using System.IO;
using dortatia;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dortatia.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartStoresMachineCodeAndRefusesWithoutLicence()
        {
            Tool saved = new Tool();
            string name = saved.Reg_Reade(saved.reg_number_name), value = saved.Reg_Reade(saved.reg_number_name_value);
            try
            {
                // Passing false means no exception if the key is already absent.
                Registry.CurrentUser.DeleteSubKeyTree("reg_number_image", false);
                StringWriter output = new StringWriter();
                Console.SetOut(output);

                Assert.Equal(1, Program.Main(new string[0]));
                Tool tool = new Tool();
                // The stored machine code decrypts with this key into the root name and a date,
                // separated by '^'.
                string[] code = EncryptHelper.AESDecode(tool.name_reg, "reg_number_image").Split('^');
                Assert.Equal(tool.name_root, code[0]);
                // Parse throws, failing the test, if the second part is not a date.
                DateTime.Parse(code[1]);
                Assert.Contains("软件未注册", output.ToString());
                Assert.Contains(tool.name_reg, output.ToString());

                Assert.Equal(1, Program.Main(new string[0]));
                // A second run reuses the stored code instead of generating a new one.
                Assert.Equal(tool.name_reg, new Tool().name_reg);

                Assert.Equal(1, Program.Main(new[] { "-reg", "" }));
                // Empty and wrong codes both still return 1 and leave the machine code unchanged.
                Assert.Equal(1, Program.Main(new[] { "-reg", "abc" }));
                Assert.Equal(tool.name_reg, new Tool().name_reg);
            }
            finally
            {
                // Runs even after a failed assertion, so the machine's real registration values
                // come back.
                saved.Reg_Write(saved.reg_number_name, name);
                saved.Reg_Write(saved.reg_number_name_value, value);
            }
        }
    }
}
