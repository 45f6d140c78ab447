using System.Text.Json;

namespace B2BMiner;

/// <summary>
/// The window-free part of the main window that the self-checks also use: the synthetic example
/// data and the atomic write of a saved search.
/// </summary>
public sealed partial class MainWindow
{
    internal static void SeedExample(Database db, int which)
    {
        // Seeding runs once per example folder. An installed snapshot means it has already been
        // done.
        if (db.Current != null) return;
        var csv = Path.Combine(db.Root, "synthetic-2026-10-01.csv");
        using (var w = new StreamWriter(csv))
        {
            w.WriteLine("CompanyName,CompanyNumber,CompanyStatus,IncorporationDate,CompanyCategory,RegAddress.AddressLine1,RegAddress.AddressLine2,RegAddress.PostTown,RegAddress.PostCode,SICCode.SicText_1");
            for (int i = 0; i < 180; i++)
            {
                // The %13 test comes first, so i=0 and other multiples of 13 are strike-off even
                // when also divisible by 17.
                string status = i % 13 == 0 ? "Active - Proposal to Strike off" : i % 17 == 0 ? "Liquidation" : "Active";
                // The first 20 rows share "1 Shared House" and postcode ZZ00 1AA to give a
                // shared-address example. Other rows use postcode ZZ(i%40), so i=45 becomes "46
                // Example Road", ZZ05 1AA. Company numbers run 00000001–00000180 and incorporation
                // years 2010–2025.
                w.WriteLine($"Example {(i % 2 == 0 ? "Engineering" : "Services")} {i:000},{i + 1:00000000},{status},01/01/{2010 + i % 16},Private Limited Company,{(i < 20 ? "1 Shared House" : $"{i + 1} Example Road")},,Example Town,ZZ{(i < 20 ? 0 : i % 40):00} 1AA,{(i % 2 == 0 ? "25110 - Manufacture of metal structures" : "69201 - Accounting and auditing activities")}");
            }
        }
        db.Import(csv, "2026-10-01", new Progress<Work>(), CancellationToken.None, true);
        // The 40 postcode centres form an 8×5 grid, 0.045° of latitude by 0.18° of longitude
        // apart. For example, i=9 is placed at 53.345, -1.47.
        db.PutPositions(Enumerable.Range(0, 40).Select(i => ($"ZZ{i:00} 1AA", 53.30 + (i % 8) * .045, -1.65 + (i / 8) * .18, "Synthetic postcode centre · example only")));
    }

    internal static Task WriteSearch(string destination, Project snapshot, CancellationToken token = default)
    {
        return Task.Run(delegate
        {
            string path = destination + "." + Guid.NewGuid().ToString("N") + ".pending";
            try
            {
                token.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
                using (FileStream stream = File.Create(path))
                {
                    JsonSerializer.Serialize(stream, snapshot, Files.Json);
                }
                token.ThrowIfCancellationRequested();
                // The JSON is written to a unique pending file and then moved over the
                // destination, so a failed or cancelled write never leaves a half-written
                // destination. After a successful move the pending path no longer exists, so the
                // finally block deletes only leftovers.
                File.Move(path, destination, overwrite: true);
            }
            finally
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        });
    }
}
