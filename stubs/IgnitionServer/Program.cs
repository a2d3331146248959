// Stand-in for the Ignition online catalogue service. Start with
//   dotnet run --project stubs/IgnitionServer -- --urls http://127.0.0.1:5080 [--data file.json]
// and point the program at it with OBVERA_IGNITION_URL=http://127.0.0.1:5080/
using IgnitionServer;

var dataIndex = Array.IndexOf(args, "--data");
var dataPath = dataIndex >= 0 && dataIndex + 1 < args.Length
    ? args[dataIndex + 1]
    : Path.Combine(AppContext.BaseDirectory, "data.json");

IgnitionStandIn.Create(args, StandInData.Load(dataPath)).Run();
