// The start: a short example host doing the host framework's part and no more. It loads the
// components configuration, applies settings, creates the device stand-ins, the pattern-recognition
// replacement and the Alignment component, initializes it, posts the requests named on the command
// line and prints each response, notification and data event.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using Cimetrix.Value;
using Newtonsoft.Json.Linq;
using PatternRecognitionLibrary;
using TALTALOR.Common.Base;
using TALTALOR.Logical.AL;
using TALTALOR.Logical.WS;
using TALTALOR.Metrology.AF;
using TALTALOR.PeripheralProxy.CCDIlluminationProxy;
using TALTALOR.PeripheralProxy.CCDProxy;
using TALTALOR.PeripheralProxy.FSProxy;

public static class Program
{
    /// <summary>
    /// Arguments are read left to right: --components, --set and --image each take the next
    /// argument as their value, "+" starts a new request, and any other token joins the current
    /// request. The first token of a request is its name; later tokens are name=value parameters.
    /// </summary>
    public static int Main(string[] args)
    {
        List<string> images = new List<string>();
        // Starts with one empty group so tokens before the first "+" have a request to join. Empty
        // groups are dropped before posting.
        List<List<string>> requests = new List<List<string>> { new List<string>() };
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--components")
                Global.ComponentsConfig = Global.LoadComponentsConfig(Path.GetFullPath(args[++i]));
            else if (args[i] == "--set")
            {
                // Splitting at most once keeps later '=' signs in the value: "A=b=c" sets A to
                // "b=c".
                string[] pair = args[++i].Split('=', 2);
                ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.SetParameterValues(new[] { pair[0] }, new[] { pair[1] });
            }
            else if (args[i] == "--image")
                images.Add(Path.GetFullPath(args[++i]));
            else if (args[i] == "+")
                requests.Add(new List<string>());
            else
                requests.Last().Add(args[i]);
        }
        // Parameter values are read before the current directory moves to the program's folder.
        List<Request> posts = requests.Where(r => r.Count > 0).Select(ParseRequest).ToList();
        Environment.CurrentDirectory = AppContext.BaseDirectory;

        // Both handlers are attached before the component is created, so output raised during
        // Initialize is printed as well.
        ServiceLocator<INotificationClientService, NotificationClientService>.Service.NotificationPosted += (s, e) =>
            Console.WriteLine("Notification {0}.{1}: {2}", e.Publisher, e.Topic, e.Text);
        ServiceLocator<IDataClientService, DataClientService>.Service.EventTriggered += (s, e) =>
            Console.WriteLine("Event {0}: {1}", e.Event == null ? "" : e.Event.Name, string.Join(", ", e.Values.Select(v => v.Key + "=" + v.Value)));

        BaseWaferStage stage = new BaseWaferStage();
        AutoFocus autoFocus = new AutoFocus(stage, new FSProxy());
        CCDProxy ccd = new CCDProxy(images.ToArray());
        Alignment alignment = new Alignment("Alignment", autoFocus, ccd, new PatternRecognitionComponent(), new CCDIlluminationProxy());
        // The component is initialized before any request is posted, and shut down only after all
        // requests have run.
        alignment.Initialize();

        foreach (Request request in posts)
        {
            Console.WriteLine("Request {0}", request.Name);
            try
            {
                // Requests are posted one at a time in command-line order. A null response or an
                // exception is printed, and the loop moves on to the next request.
                Response response = ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostRequest(request);
                if (response == null)
                {
                    Console.WriteLine("(no response)");
                    continue;
                }
                Console.WriteLine("{0} {1}", response.Code, response.Message);
                foreach (KeyValuePair<string, string> parameter in response.Parameters)
                    Console.WriteLine("  {0} = {1}", parameter.Key, parameter.Value);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception {0}: {1}", ex.GetType().Name, ex.Message);
            }
        }
        // Shutdown is reached even when a request throws, because each exception is caught inside
        // the loop.
        alignment.Shutdown();
        return 0;
    }

    private static Request ParseRequest(List<string> tokens)
    {
        // Every request is addressed to "Alignment", the name given to the component when it is
        // created.
        Request request = new Request("Alignment", tokens[0]);
        foreach (string token in tokens.Skip(1))
        {
            string[] pair = token.Split('=', 2);
            // A token without '=' gets an empty value, which ParseValue returns as the empty
            // string.
            request.Parameters[pair[0]] = new CxValue(ParseValue(pair.Length > 1 ? pair[1] : ""));
        }
        return request;
    }

    /// <summary>Whole number: int; with a point: double; true/false: bool; @file: its text, or a list of CxValue strings for a JSON array.</summary>
    private static object ParseValue(string text)
    {
        int i;
        double d;
        bool b;
        if (text.StartsWith("@"))
        {
            // A relative path after '@' is resolved against the directory current at parse time,
            // which is before Main moves it.
            string content = File.ReadAllText(text.Substring(1));
            if (content.TrimStart().StartsWith("["))
                return JArray.Parse(content).Select(t => new CxValue(t.Type == JTokenType.String ? (string)t : t.ToString(Newtonsoft.Json.Formatting.None))).ToList();
            return content;
        }
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
            return i;
        // A point is required, so "5" stays an int and "1e3" falls through to a plain string.
        if (text.Contains(".") && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            return d;
        // bool.TryParse ignores case, so "True" and "false" both become bools.
        if (bool.TryParse(text, out b))
            return b;
        return text;
    }
}
