// Measures an STL file, ASCII or binary: prints its X, Y and Z lengths and its volume.
using System;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- FILE.stl");
    return 1;
}

float XLength = 0, YLength = 0, ZLength = 0, Volume = 0;
StlVolumeCalc.ErrorCode Err = new StlVolumeCalc.StlVolumeCalc().Calc(args[0], ref XLength, ref YLength, ref ZLength, ref Volume);
if (Err != StlVolumeCalc.ErrorCode.ok)
{
    Console.WriteLine(Err);
    return 1;
}
Console.WriteLine($"X length: {XLength}");
Console.WriteLine($"Y length: {YLength}");
Console.WriteLine($"Z length: {ZLength}");
Console.WriteLine($"Volume: {Volume}");
return 0;
