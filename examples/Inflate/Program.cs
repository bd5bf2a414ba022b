using System;
using System.IO;
using ZLibNet;

/// <summary>
/// Inflates each zlib FILE into one buffer of MAXBYTES bytes with one reusable inflater and writes
/// the result to standard output: Inflate MAXBYTES FILE...
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        byte[] destination = new byte[int.Parse(args[0])];
        int exitCode = 0;

        using (ReusableZlibInflater inflater = new ReusableZlibInflater())
        using (Stream output = Console.OpenStandardOutput())
        {
            for (int i = 1; i < args.Length; i++)
            {
                byte[] source = File.ReadAllBytes(args[i]);
                if (inflater.TryInflate(source, source.Length, destination, destination.Length, out int length))
                {
                    output.Write(destination, 0, length);
                }
                else
                {
                    Console.Error.WriteLine(args[i] + ": cannot inflate");
                    exitCode = 1;
                }
            }
        }

        return exitCode;
    }
}
