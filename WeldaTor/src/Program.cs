/*
 * Sets console output to UTF-8 so the accented help text prints intact, then makes Run's result
 * the process exit code.
 */
using System;
using System.Text;

namespace WeldaTor;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        return BeaconVerifyCommand.Run(args, Console.Out, Environment.GetEnvironmentVariable);
    }
}
