/*
 * Runs XcsProcessor.Process on the three paths and prints its summary. It exits 0 on success, 1 on
 * any exception and 2 on wrong usage.
 */
using XcsCore;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: XcsCore.Example <project.xcs> <drawing.svg> <output.xcs>");
    return 2;
}

try
{
    Console.WriteLine(XcsProcessor.Process(args[0], args[1], args[2]));
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
