using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MagHubShared
{
    /// <summary>
    /// The stream's wire format, for both ends: one text frame a message, the JSON
    /// {"Type": class's full name, "Message": the message}, so the other side rebuilds the same class
    /// of this assembly.
    /// </summary>
    public static class StreamMessages
    {
        public static string Serialize(object message)
        {
            var envelope = new JObject
            {
                ["Type"] = message.GetType().FullName,
                ["Message"] = JObject.FromObject(message)
            };
            return envelope.ToString(Formatting.None);
        }

        public static object Deserialize(string text)
        {
            var envelope = JObject.Parse(text);
            var type = typeof(StreamMessages).Assembly.GetType((string)envelope["Type"], true);
            return envelope["Message"].ToObject(type);
        }

        public static Task SendText(WebSocket socket, string text, CancellationToken cancelToken)
        {
            return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, cancelToken);
        }

        /// <summary>
        /// The next whole text frame, or null once the other side closes the stream.
        /// </summary>
        public static async Task<string> ReceiveText(WebSocket socket, CancellationToken cancelToken)
        {
            var buffer = new byte[8192];
            using (var stream = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancelToken);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }
                    stream.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
