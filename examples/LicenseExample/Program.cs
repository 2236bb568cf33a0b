using PelsaDex.Infrastructure;
using PelsaDex.Services;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: LicenseExample <license-server-base-url> <license-key>");
    return 1;
}

using var license = new LicenseService(new AppConfiguration { LicenseApiBaseUrl = args[0] });
// Prints every state change, so each of the four calls below shows its outcome.
license.StateChanged += (_, _) => Console.WriteLine($"{license.Current.Status}: {license.Current.Message} {license.Current.MaskedKey}");

await license.InitializeAsync();
await license.ActivateAsync(args[1]);
await license.ValidateForOperationAsync();
await license.DeactivateAsync();
return 0;
