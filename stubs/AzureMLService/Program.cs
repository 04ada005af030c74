// Stands in for the Azure Machine Learning request-response web service, which can't be had
// here: it serves a linear model on 127.0.0.1.
// Usage: AzureMLService.exe PORT KEY NAME=WEIGHT...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace AzureMLService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string key = args[1];
            string[] names = args.Skip(2).Select(a => a.Split('=')[0]).ToArray();
            double[] weights = args.Skip(2).Select(a => double.Parse(a.Split('=')[1], CultureInfo.InvariantCulture)).ToArray();
            HttpListener listener = new HttpListener();
            string prefix = "http://127.0.0.1:" + args[0] + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                string body = "";
                int status = 404;
                if (context.Request.HttpMethod == "GET" && Regex.IsMatch(path, @"^/odata/workspaces/[^/]+/services/[^/]+/\$metadata$"))
                {
                    status = 200;
                    // This answer is only a list of Parameter elements, each typed Edm.String, not
                    // the whole EDMX document that an OData $metadata address gives.
                    body = string.Concat(names.Select(n => "<Parameter Name=\"" + n + "\" Type=\"Edm.String\" />\n"));
                }
                else if (context.Request.HttpMethod == "POST" && Regex.IsMatch(path, "^/workspaces/[^/]+/services/[^/]+/score(multirow)?$"))
                {
                    status = context.Request.Headers["Authorization"] == "Bearer " + key ? Score(context.Request, names, weights, out body) : 401;
                }
                Console.WriteLine(context.Request.HttpMethod + " " + path + " " + status);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        // Answers the features as received, then their weighted sum
        private static int Score(HttpListenerRequest request, string[] names, double[] weights, out string body)
        {
            body = "";
            try
            {
                string json = new StreamReader(request.InputStream).ReadToEnd();
                var instance = (Dictionary<string, object>)((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json))["Instance"];
                var features = (Dictionary<string, object>)instance["FeatureVector"];
                string[] values = names.Select(n => Convert.ToString(features[n], CultureInfo.InvariantCulture)).ToArray();
                double score = values.Select((v, i) => weights[i] * double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)).Sum();
                body = new JavaScriptSerializer().Serialize(values.Concat(new[] { score.ToString(CultureInfo.InvariantCulture) }));
                return 200;
            }
            catch (Exception)
            {
                return 400;
            }
        }
    }
}
