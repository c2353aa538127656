using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Xunit;

namespace Ixreza.Tests
{
    // Drives the app as a user does, through the device stand-in (example/): one command, then the screen it shows.
    public class Phone : IClassFixture<ServerFixture>
    {
        protected readonly ServerFixture m_server;
        protected string m_screen = "";

        public Phone(ServerFixture server)
        {
            m_server = server;
            // xUnit builds a new instance for each test, so every test begins from a fresh start
            // of the app.
            Capture(() => Program.Start(null));
        }

        string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally, so a step that throws does not leave later output going
                // into this writer.
                Console.SetOut(console);
            }
            // Each capture replaces the screen, and Line always searches the last one shown.
            m_screen = output.ToString();
            Assert.DoesNotContain("[error]", m_screen);
            return m_screen;
        }

        // Starts the app again, as after closing it
        protected string Restart()
        {
            return Capture(() => Program.Start(null));
        }

        protected string Do(string command)
        {
            return Capture(() => Program.Step(command));
        }

        // The number of the first shown line holding text (the nth one when several do)
        protected int Line(string text, int nth = 0)
        {
            // A line such as "  3. Entrar" yields 3. The text need only be part of the line, and
            // nth counts from zero.
            Match[] lines = Regex.Matches(m_screen, @"^\s*(\d+)\. (.*)$", RegexOptions.Multiline).Where(m => m.Groups[2].Value.Contains(text)).ToArray();
            Assert.True(lines.Length > nth, "no line with " + text + " in:\n" + m_screen);
            return int.Parse(lines[nth].Groups[1].Value);
        }

        protected string Tap(string text, int nth = 0)
        {
            return Do("tap " + Line(text, nth));
        }

        // A calendar cell, by the day number at its start
        protected static string Cell(DateTime day)
        {
            // Day 5 gives Layout " 05 with the day always two digits.
            return "Layout \" " + day.Day.ToString("00") + " ";
        }

        protected string TapDay(DateTime day)
        {
            return Tap(Cell(day));
        }

        protected string Type(string field, string value)
        {
            // The field is looked up on the current screen, so it must already be showing.
            return Do("text " + Line(field) + " " + value);
        }

        protected string Login(string email, string password)
        {
            Type("(Correo electrónico)", email);
            Type("(Contraseña)", password);
            return Tap("Iniciar Sesión");
        }
    }
}
