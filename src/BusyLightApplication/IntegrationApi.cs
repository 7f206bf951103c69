/*
 * Logs in against an HTTP API, either by directory object id or by username and password, stores
 * the returned tokens and ids in a registry key, then fetches AMQP connection settings. Both login
 * methods follow the same path: build a request model, POST it as JSON, write the response values
 * to the registry on success, and call GetRabbitInfo. GetRabbitInfo reads the access token back
 * from the registry, so it relies on a login having stored one first. A non-success status from
 * either step yields null. One HttpClient is reused for every call, and its default Authorization
 * header is replaced on each GetRabbitInfo call.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using BusyLightApplication.Models;
using BusyLightApplication.Utillies;
using Microsoft.Win32;
using Newtonsoft.Json;


namespace BusyLightApplication
{
    public class IntegrationApi
    {
        private HttpClient httpClient;
        private RabbitMQHandler rabbitMQHandler;
        private AesEncryptionUtility aesEncryptionUtility;
        private RegistryKey key;
        private readonly string apiBase;
        public IntegrationApi()
        {
            httpClient = new HttpClient();
            rabbitMQHandler = new RabbitMQHandler();
            aesEncryptionUtility = new AesEncryptionUtility();
            key = RegistryKeyUtility.SetRegistryKey();
            // Every request URL is built from this registry value, with a built-in default used
            // when "apiBase" is absent.
            apiBase = key.GetValue("apiBase", "https://public.selmetro.example").ToString();
        }

        public RabbitMQModel AdLogin(string oid = null, Guid clientId = new Guid())
        {
            // The version sent to the server is the executing assembly's file version.
            string appVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            // A ClientId of Guid.Empty means none was supplied, so a fresh Guid is generated; the
            // id actually sent is stored on success so a caller can pass it back on a later login.
            var adLoginRequestModel = new AdLoginRequestModel
            {
                Oid = oid,
                ClientId = clientId != Guid.Empty ? clientId : Guid.NewGuid(),
                Application = "Busylight",
                Version = appVersion
            };

            var request = JsonConvert.SerializeObject(adLoginRequestModel);
            var response = httpClient.PostAsync($"{apiBase}/api/v1/auth/brinotra-ad", new StringContent(request, Encoding.UTF8, "application/json")).Result;

            if (response.IsSuccessStatusCode)
            {
                var jsonString = response.Content.ReadAsStringAsync().Result;
                var loginResponseModel = JsonConvert.DeserializeObject<LoginResponseModel>(jsonString);
                key.SetValue("accessToken", loginResponseModel.AccessToken);
                key.SetValue("refreshToken", loginResponseModel.RefreshToken);
                key.SetValue("employeeId", loginResponseModel.EmployeeId);
                key.SetValue("ClientId", adLoginRequestModel.ClientId);
                // AdLogin records which login path last succeeded: true here, false in Login.
                key.SetValue("AdLogin", true);
                // GetRabbitInfo reads accessToken from the registry, so the writes above must come
                // before this call.
                return GetRabbitInfo();
            }

            // On failure the registry is left unchanged.
            return null;
        }

        public RabbitMQModel Login(string username = null, string password = null, Guid clientId = new Guid())
        {
            string appVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            var loginRequestModel = new LoginRequestModel
            {
                Username = username,
                Password = password,
                ClientId = clientId != Guid.Empty ? clientId : Guid.NewGuid(),
                Application = "Busylight",
                Version = appVersion
            };

            var request = JsonConvert.SerializeObject(loginRequestModel);
            var response = httpClient.PostAsync($"{apiBase}/api/v1/auth/brinotra", new StringContent(request, Encoding.UTF8, "application/json")).Result;

            if (response.IsSuccessStatusCode)
            {
                var jsonString = response.Content.ReadAsStringAsync().Result;
                var loginResponseModel = JsonConvert.DeserializeObject<LoginResponseModel>(jsonString);
                key.SetValue("accessToken", loginResponseModel.AccessToken);
                key.SetValue("refreshToken", loginResponseModel.RefreshToken);
                key.SetValue("employeeId", loginResponseModel.EmployeeId);
                // Only this path stores username and password; AdLogin writes neither.
                key.SetValue("username", username);
                key.SetValue("password", aesEncryptionUtility.EncryptPassword(password));
                key.SetValue("ClientId", loginRequestModel.ClientId);
                key.SetValue("AdLogin", false);
                return GetRabbitInfo();
            }

            return null;
        }

        public RabbitMQModel GetRabbitInfo()
        {
            // The header is set on the shared client's defaults, so it stays on every later
            // request from this instance; if no accessToken value exists, ToString throws.
            httpClient.DefaultRequestHeaders.Authorization =
               new AuthenticationHeaderValue("Bearer", key.GetValue("accessToken").ToString());
            var response = httpClient.GetAsync($"{apiBase}/api/v1/amqp").Result;
            if (response.IsSuccessStatusCode)
            {
                var jsonString = response.Content.ReadAsStringAsync().Result;
                // Returns the deserialized AMQP settings, or null below on a non-success status.
                return JsonConvert.DeserializeObject<RabbitMQModel>(jsonString);
            }
            return null;
        }
    }
}
