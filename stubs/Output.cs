// Where the stand-ins print what a player would see or hear; the host points it at its own output.
using System;

namespace Stubs
{
    public static class Output
    {
        public static Action<string> Line = Console.WriteLine;
    }
}
