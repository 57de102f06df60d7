#region Using Statements
using System;
#endregion

namespace WaterTest
{
    public static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Disposing the game when Run returns releases its graphics device and content.
            using (Game1 game = new Game1())
            {
                game.Run();
            }
        }
    }
}
