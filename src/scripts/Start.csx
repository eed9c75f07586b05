// The admin API's user and password (GetToken) and the admin urls. Change them here.
return JsonConvert.SerializeObject(new
{
    User = "admin",
    Password = "admin",
    Urls = "http://localhost:4428"
});
