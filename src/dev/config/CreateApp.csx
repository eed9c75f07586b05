// Makes the folder of a new app, filesDirectory/name, with what an app needs to start.
var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(message);
string appFolder = Path.Combine(request["filesDirectory"], request["name"]);
if (Directory.Exists(appFolder)) return $"Error: The folder {appFolder} already exists.";
Directory.CreateDirectory(Path.Combine(appFolder, "config"));
Directory.CreateDirectory(Path.Combine(appFolder, "wwwroot"));
File.WriteAllText(Path.Combine(appFolder, "config", "settings.json"), JsonConvert.SerializeObject(new Dictionary<string, string>
{
    ["urls"] = "http://127.0.0.1:0",
    ["public_url"] = "",
    ["request_timeout"] = "10"
}, Formatting.Indented));
File.WriteAllText(Path.Combine(appFolder, "wwwroot", "index.html"), $"<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"><title>{request["name"]}</title></head>\n<body><h1>{request["name"]}</h1></body>\n</html>\n");
return "Ok.";
