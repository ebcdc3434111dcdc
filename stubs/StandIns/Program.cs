// Stand-in devices for running IxriNex on one machine: plain programs on 127.0.0.1 that let the
// service's code run. They are not the real devices. One sub-command each:
//   standins <name> [options]   where <name> is a class named <Name>StandIn with Run(string[]).
using System.Reflection;

var standIns = Assembly.GetExecutingAssembly().GetTypes()
    .Where(t => t.Name.EndsWith("StandIn") && t.GetMethod("Run") != null)
    .ToDictionary(t => t.Name[..^"StandIn".Length].ToLowerInvariant());

if (args.Length == 0 || !standIns.TryGetValue(args[0].ToLowerInvariant(), out var standIn))
{
    Console.WriteLine("usage: standins <" + string.Join("|", standIns.Keys.Order()) + "> [options]");
    return 1;
}

var result = standIn.GetMethod("Run")!.Invoke(null, [args[1..]]);
if (result is Task<int> task)
    return await task;
return result as int? ?? 0;
