/*
 * Prints each message to the console as its own line.
 */
using System;

namespace Authd.util.printOut
{
    public class printOut
    {
        public static void show(String text)
        {
            Console.WriteLine(text);
        }
    }
}
