/*
 * Runs Program.Main as a console session: stdin is fed a fixed command script and stdout is
 * captured into a StringWriter. The script spawns a beech, raises WoodCutting, gives and equips an
 * axe, aims, clicks and waits. It then sends the unknown command "fly", followed by a listing of
 * objects near the tree. The assertions check that the load banner and the new-recipe notice each
 * appear once, and that the listing after the unknown-command error shows the stump and no longer
 * the tree.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Example;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        // The console as a person uses it: a tree felled by the wand's click, an unknown command refused.
        [Fact]
        public void ConsoleFellsATreeAndRefusesAnUnknownCommand()
        {
            // The original console streams are saved and restored in finally, even if Main throws.
            // Otherwise later tests would read from this script and write into this buffer.
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            var output = new StringWriter();
            using (new GameWorld())
            {
                Console.SetIn(new StringReader("spawn Beech1 0 0 8\nraiseskill WoodCutting 10\ngive AxeStone\nequip\naim 0 3 8\nclick\nwait 3\nfly 1\nshow near 0 0 8 3\n"));
                Console.SetOut(output);
                try { Program.Main(); }
                finally { Console.SetIn(stdin); Console.SetOut(stdout); }
            }
            string text = output.ToString();
            Assert.Single(Regex.Matches(text, "v1.1.3 успешно загружен!"));
            Assert.Single(Regex.Matches(text, "Новый рецепт: Волшебная палочка"));
            // Only the text from the "fly" error onward is kept, so the checks look at the listing
            // printed after it. If the error line were absent, IndexOf would return −1 and
            // Substring would throw, failing the test.
            string near = text.Substring(text.IndexOf("Ошибка: неизвестная команда «fly»"));
            Assert.Contains("Beech_Stub (0, 0, 8)", near);
            Assert.DoesNotContain("Beech1", near);
        }
    }
}
