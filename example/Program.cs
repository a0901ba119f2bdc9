// Does the SDM host's part: registers the plug-in's singleton with a ledger and a log service, then
// takes one part through the plug-in's jobs.
using System;
using System.Linq;
using System.Reflection;
using Plugin.Industry.Eqp3C.Material;
using SDM.Core;
using SDM.Material;
using SDM.Material.Models;
using SDM.Plugin.SDK.Registration;

// Defines three empty positions, builds the tracking service from the ledger and a console log,
// and prints each result as one part is loaded, gated, moved, queried, moved again, unloaded and
// cleared.
var ledger = new InMemoryMaterialLedger();
PositionRef loader = new("Loader"), printer = new("Printer"), reflow = new("Reflow");
foreach (var position in new[] { loader, printer, reflow })
{
    ledger.DefinePosition(position);
}

// Single throws unless exactly one type in the contract's assembly carries the singleton
// attribute.
var singleton = typeof(IMaterialTrackingService).Assembly.GetTypes()
    .Single(type => type.GetCustomAttribute<SingletonAttribute<IMaterialTrackingService>>() != null);
// CreateInstance needs a constructor that takes the ledger and the log service, and throws if none
// fits.
var tracking = (IMaterialTrackingService)Activator.CreateInstance(singleton, ledger, new ConsoleLogService())!;

var part = new MaterialRef("PCB-0001");
Console.WriteLine($"上料: {await tracking.LoadAsync(part, loader, "example")}");
// The gate is asked before the move, while the part is still at the loader.
Console.WriteLine($"门禁: {await tracking.GateMoveAsync(part, loader, printer)}");
Console.WriteLine($"过站: {await tracking.MoveAsync(part, loader, printer, "example")}");
Console.WriteLine($"工位查询: {string.Join(", ", (await tracking.GetAtAsync(printer))!)}");
Console.WriteLine($"物料定位: {await tracking.LocateAsync(part)}");
Console.WriteLine($"过站: {await tracking.MoveAsync(part, printer, reflow, "example")}");
Console.WriteLine($"下料: {await tracking.UnloadAsync(part, reflow, "example")}");
Console.WriteLine($"清位: {await tracking.ClearAsync(reflow, "example")}");
