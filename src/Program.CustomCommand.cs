/*
 * Routes JSON admin requests to the matching operation and returns its string result.
 * CustomCommand parses the text into ApiRequest and picks a branch by the API name. Each branch
 * reads the fields it needs from Message, calls adminApps or a local message getter, and returns
 * that result unchanged. Problems come back as strings beginning "Error:" rather than as
 * exceptions.
 */
using System;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using AngelRemote.Protocol;
using AngelRemote.Server;
using AngelSQLServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Newtonsoft.Json;

public partial class Program
{
	/// <summary>
	/// Message is dynamic, so each branch resolves field names such as Token or AppId only at
	/// runtime, and each API name expects its own set of fields.
	/// </summary>
	public class ApiRequest { public string API { get; set; } public dynamic Message { get; set; } }

	/// <summary>
    /// enviar custom command
	/// </summary>
	public async Task<string> CustomCommand(string json)
    {
		var apiRequest = JsonConvert.DeserializeObject<ApiRequest>(json);

        // A JSON body of null, or a missing or empty API name, is rejected before any dispatch.
        if (apiRequest == null || string.IsNullOrEmpty(apiRequest.API))
            return "Error: Invalid API request";

		// Trimming lets " GetApps " match, but matching is still case-sensitive, so "getapps"
		// falls to the default branch.
		switch (apiRequest.API.Trim())
        {
            case "GetToken":
                return adminApps.GetToken(apiRequest.Message.User.ToString(), apiRequest.Message.Password.ToString());
            case "GetApps":
                return adminApps.GetApps(apiRequest.Message.Filter.ToString(), apiRequest.Message.Token.ToString());
            case "StartApplicationAsync":
                return await adminApps.StartApplicationAsync(apiRequest.Message.AppId.ToString(), apiRequest.Message.Token.ToString());
            case "StopApplicationAsync":
                return await adminApps.StopApplicationAsync(apiRequest.Message.AppId.ToString(), apiRequest.Message.Token.ToString());
			case "AddApp":
			    return await adminApps.AddApp(apiRequest.Message.AppDirectory.ToString(), apiRequest.Message.AppId.ToString(), apiRequest.Message.Token.ToString());
			case "RemoveApp":
                return adminApps.RemoveApp(apiRequest.Message.AppId.ToString(), apiRequest.Message.Token.ToString());
			case "InstallApp":
		    return await adminApps.InstallAppAsync(apiRequest.Message.AppId.ToString(), apiRequest.Message.Url.ToString(), apiRequest.Message.Token.ToString());
			case "GetMessages":
				// The message getters take no token, so the token is checked here: any
				// ValidateToken result starting with "Error:" is rejected, and anything else lets
				// the call through.
				if (adminApps.ValidateToken(apiRequest.Message.Token.ToString()).StartsWith("Error:"))
                    return ("Error: Invalid token.");
				return GetMessages();
			case "GetMessagesByTimestamp":
				if (adminApps.ValidateToken(apiRequest.Message.Token.ToString()).StartsWith("Error:"))
					return ("Error: Invalid token.");
				// This branch reads the lowercase field timestamp and passes it on as text.
				return GetMessagesByTimestamp(apiRequest.Message.timestamp.ToString());
			case "GetClusterConfig":
				return adminApps.GetClusterConfig(apiRequest.Message.Token.ToString());
			case "SaveClusterSettings":
				// The Save branches pass the whole Message, so adminApps reads the entity's fields
				// itself; the token is also passed separately.
				return adminApps.SaveClusterSettings(apiRequest.Message, apiRequest.Message.Token.ToString());
			case "SaveClusterTenant":
				return adminApps.SaveClusterTenant(apiRequest.Message, apiRequest.Message.Token.ToString());
			case "DeleteClusterTenant":
				// The id falls back from TenantId to Id to "", so {"Id":7,"Token":"t"} deletes
				// tenant "7".
				return adminApps.DeleteClusterTenant(apiRequest.Message.TenantId?.ToString() ?? apiRequest.Message.Id?.ToString() ?? "", apiRequest.Message.Token.ToString());
			case "SaveClusterClient":
				return adminApps.SaveClusterClient(apiRequest.Message, apiRequest.Message.Token.ToString());
			case "DeleteClusterClient":
				return adminApps.DeleteClusterClient(apiRequest.Message.ClientId?.ToString() ?? apiRequest.Message.Id?.ToString() ?? "", apiRequest.Message.Token.ToString());
			case "SaveClusterAppClient":
				return adminApps.SaveClusterAppClient(apiRequest.Message, apiRequest.Message.Token.ToString());
			case "DeleteClusterAppClient":
				// Three field names are tried in order: AppName, App_name, then Id.
				return adminApps.DeleteClusterAppClient(apiRequest.Message.AppName?.ToString() ?? apiRequest.Message.App_name?.ToString() ?? apiRequest.Message.Id?.ToString() ?? "", apiRequest.Message.Token.ToString());
			default: return "Error: Unknown API";
        }
    }
}
