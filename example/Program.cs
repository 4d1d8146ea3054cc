// Plays the programming system's part: runs one job of an AT25 algorithm on the simulated chip.
//   dotnet run --project example -- ALGORITHM FLOW [--process 0|1] [--bce 0-4] [--region N=FILE]... [--set NAME=VALUE]... [--chip FILE]
// With no arguments it lists the algorithms and their devices.
using System;
using AlgoDioBase;
using AlgoHost;

if (args.Length == 0)
{
    foreach (Type type in HostRunner.Algorithms())
        Console.WriteLine($"{type.Name,-18} {((BaseAlgo)Activator.CreateInstance(type)).DeviceMenuName}");
    return 0;
}
try
{
    return HostRunner.Parse(args).Run() ? 0 : 1;
}
catch (Exception e) when (e is ArgumentException or FormatException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
