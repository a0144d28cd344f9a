/*
 * Runs the library end to end for one application and user. It builds the host, then saves a farm
 * twice under one code in a first scope. In a second scope it lists the application's farms and
 * writes their Excel export to the build output directory.
 */
using GALREVAN.Mussurana.Business;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Example;
using GALREVAN.Mussurana.Models;
using Microsoft.Extensions.DependencyInjection;

// One application and one user, as an API would take them from the request.
var applicationId = Guid.Parse("6f1c2d3e-0000-4000-8000-000000000001");
var actorId = Guid.Parse("6f1c2d3e-0000-4000-8000-000000000002");

// Building the host also creates the schema, so it must happen before any service is used; the
// host is disposed when the program ends.
using var app = SmartConnectHost.Build();

using (var scope = app.Services.CreateScope())
{
    var farmService = scope.ServiceProvider.GetRequiredService<IFarmService>();
    // Both names are saved under the code FARM-001. A save that throws ArgumentException is
    // reported, and the loop goes on to the next name.
    foreach (var name in new[] { "Green Valley", "Green Valley again" })
    {
        try
        {
            var farm = await farmService.SaveAsync(applicationId, new Farm { Code = "FARM-001", Name = name, IsActive = true }, actorId);
            Console.WriteLine($"Saved farm {farm!.Code} \"{farm.Name}\" as {farm.Id}");
        }
        catch (ArgumentException ex)
        {
            Console.WriteLine($"Farm \"{name}\" refused: {ex.Message}");
        }
    }
}

using (var scope = app.Services.CreateScope())
{
    var farmService = scope.ServiceProvider.GetRequiredService<IFarmService>();
    // An empty query model sets no filter or paging of its own, so paging falls back to the
    // repository's defaults.
    var farms = (await farmService.GetAllAsync(applicationId, new FarmQueryModel())).ToList();
    Console.WriteLine($"The application has {farms.Count} farm(s):");
    foreach (var farm in farms)
    {
        Console.WriteLine($"  {farm.Code} {farm.Name}");
    }

    var exportPath = Path.Combine(AppContext.BaseDirectory, "farms-export.xlsx");
    // File.Create replaces any earlier export, and both streams are closed before the message is
    // printed.
    using (var export = await farmService.ExportFile(applicationId, new FarmQueryModel()))
    using (var file = File.Create(exportPath))
    {
        export.CopyTo(file);
    }
    Console.WriteLine($"Exported the farms to {exportPath}");
}
