// Stand-in for the phone: the app's start. It prints the screen, then reads one command a line
// (tap N, type N TEXT, pick N INDEX, refresh N, back, quit) and prints the screen after each.
using System;

namespace BRAVOVIO.Phone
{
    public static class Program
    {
        public static void Main()
        {
            using (Phone phone = Phone.Start())
            {
                Console.WriteLine(phone.Screen);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (line.Trim().Length > 0)
                    {
                        Console.WriteLine(phone.Do(line));
                    }
                }
            }
        }
    }
}
