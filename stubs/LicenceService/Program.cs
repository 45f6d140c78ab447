// Console start of the refusing licence-service stand-in. The default prefix is the endpoint in
// 001_B2BMiner/src/SharedDesktop/Resources/Licensing.json; another one may be given as the argument.
string prefix = args.Length > 0 ? args[0] : "http://localhost:47321/";
using var service = new LicenceServiceStub.RefusingLicenceService(prefix);
Console.WriteLine("Licence-service stand-in refusing every action at " + prefix + " (Ctrl+C ends it).");
Thread.Sleep(Timeout.Infinite);
