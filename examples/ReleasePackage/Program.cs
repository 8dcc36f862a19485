// Packages a release: dotnet run --project examples/ReleasePackage -- <payload> <output> <version> [channel]
using HorizonBootstrapper.Updating;

if (args.Length is < 3 or > 4)
{
    Console.Error.WriteLine("usage: <payload> <output> <version> [horizon-private|horizon-main]");
    return 2;
}
Console.WriteLine(args.Length == 4 ? ReleasePackage.Build(args[0], args[1], args[2], args[3]) : ReleasePackage.Build(args[0], args[1], args[2]));
return 0;
