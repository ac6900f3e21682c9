// Stand-in for the equipment-control host framework (Cimetrix), which cannot be had here:
// requests and responses between the operator UI and the components, and notifications.
using System;
using System.Collections.Generic;
using Cimetrix.Value;

namespace Cimetrix.Value
{
    /// <summary>A request parameter: a boxed int, double, bool, string or IEnumerable of CxValue.</summary>
    public class CxValue
    {
        private readonly object mValue;

        public CxValue(object value)
        {
            mValue = value;
        }

        public object GetValue()
        {
            return mValue;
        }

        public override string ToString()
        {
            return mValue == null ? string.Empty : mValue.ToString();
        }
    }
}

namespace Cimetrix.CimControlFramework.Notifications
{
    public enum ResponseCode
    {
        Success,
        Succeeded,
        Failure,
        Error,
        Rejected,
        Cancel
    }

    public class Request
    {
        public Request(string component, string name)
        {
            Component = component;
            Name = name;
            Parameters = new Dictionary<string, CxValue>();
        }

        public string Component { get; private set; }
        public string Name { get; private set; }
        public Dictionary<string, CxValue> Parameters { get; private set; }
    }

    public class Response
    {
        public Response(Request request, ResponseCode code, string message)
            : this(request, code, message, new Dictionary<string, string>())
        {
        }

        public Response(Request request, ResponseCode code, string message, Dictionary<string, string> parameters)
        {
            Request = request;
            Code = code;
            Message = message;
            Parameters = parameters;
        }

        public Request Request { get; private set; }
        public ResponseCode Code { get; private set; }
        public string Message { get; private set; }
        public Dictionary<string, string> Parameters { get; private set; }
    }

    public class RequestPostedEventArgs : EventArgs
    {
        public RequestPostedEventArgs(Request request)
        {
            Request = request;
        }

        public Request Request { get; private set; }
    }

    public class NotificationPostedEventArgs : EventArgs
    {
        public NotificationPostedEventArgs(string publisher, string topic, string text)
        {
            Publisher = publisher;
            Topic = topic;
            Text = text;
        }

        public string Publisher { get; private set; }
        public string Topic { get; private set; }
        public string Text { get; private set; }
    }

    public interface INotificationClientService
    {
        event EventHandler<NotificationPostedEventArgs> NotificationPosted;
        void RegisterService(string component, string request, string access, string group, EventHandler<RequestPostedEventArgs> handler);
        void PostResponse(Response response);
        Response PostRequest(Request request);
        void PostNotification(string publisher, string topic, string text);
    }

    public class NotificationClientService : INotificationClientService
    {
        private readonly Dictionary<string, EventHandler<RequestPostedEventArgs>> mHandlers = new Dictionary<string, EventHandler<RequestPostedEventArgs>>();
        private readonly Dictionary<Request, Response> mResponses = new Dictionary<Request, Response>();

        public event EventHandler<NotificationPostedEventArgs> NotificationPosted;

        public void RegisterService(string component, string request, string access, string group, EventHandler<RequestPostedEventArgs> handler)
        {
            lock (mHandlers)
            {
                mHandlers[component + "." + request] = handler;
            }
        }

        public void PostResponse(Response response)
        {
            lock (mResponses)
            {
                mResponses[response.Request] = response;
            }
        }

        /// <summary>
        /// The host's side: routes the request to the handler its component registered and hands
        /// back the response the handler posted, or null when it posted none.
        /// </summary>
        public Response PostRequest(Request request)
        {
            EventHandler<RequestPostedEventArgs> handler;
            lock (mHandlers)
            {
                if (!mHandlers.TryGetValue(request.Component + "." + request.Name, out handler))
                    throw new InvalidOperationException(string.Format("No service {0} registered by {1}.", request.Name, request.Component));
            }
            handler(this, new RequestPostedEventArgs(request));
            lock (mResponses)
            {
                Response response;
                if (mResponses.TryGetValue(request, out response))
                    mResponses.Remove(request);
                return response;
            }
        }

        public void PostNotification(string publisher, string topic, string text)
        {
            NotificationPosted?.Invoke(this, new NotificationPostedEventArgs(publisher, topic, text));
        }
    }

    public class Publisher
    {
        public Publisher(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void PostNotification(string topic, string text)
        {
            Cimetrix.Library.ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostNotification(Name, topic, text);
        }
    }
}
