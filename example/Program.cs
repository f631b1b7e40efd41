// Shows the library's calls: dotnet run --project example -- <scheme> <host> <apiKey>
using GarsaNex.Util.Volcengine;

var client = new VolcengineClient(args[0], args[1], "cn-north-1", "ark");
var json = """{"text": "你好 hello stream"}""";

Console.WriteLine(await client.PostJsonAsync("/", "Action=Echo&Version=2024-01-01", json));

await foreach (var chunk in client.PostJsonStreamAsync("/stream", json))
{
    Console.WriteLine("signed: " + chunk);
}

await foreach (var chunk in client.PostJsonStreamAsync("/stream", json, args[2]))
{
    Console.WriteLine("api key: " + chunk);
}
