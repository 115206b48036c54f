using PlatformNet.Service;
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;

namespace PlatformNet.Tests
{
    public class ServiceAppTests
    {
        private class EchoService : IService
        {
            public void Start(IServiceApp app)
            {
                app.GetHttpServer().GetHandler = p =>
                {
                    p.WriteSuccess("text/plain");
                    p.outputStream.Write("get " + p.url);
                };
                app.GetHttpServer().PostHandler = (p, data) =>
                {
                    p.WriteSuccess();
                    p.outputStream.Write("post " + data.ReadToEnd());
                };
            }

            public void Stop(IServiceApp app)
            {
            }
        }

        /// <summary>
        /// NoInlining keeps the new ServiceApp in a frame of its own, so nothing references it once
        /// GC.Collect runs and its finalizer can run; the test passes if finalizing an unstarted
        /// app leaves the process running.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CreateUnstarted()
        {
            new ServiceApp();
        }

        [Fact]
        public void CollectingAnUnstartedAppLeavesTheProcessRunning()
        {
            CreateUnstarted();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        [Fact]
        public async Task HandlersAnswerRealRequests()
        {
            new ServiceApp().Start(new EchoService());
            System.Net.Http.HttpClient http = new System.Net.Http.HttpClient();
            string url = "http://127.0.0.1:18080/hello?name=x";
            // Polls until the server accepts connections; a faulted request means it is not
            // listening yet.
            Assert.True(TestSupport.WaitUntil(() => http.GetAsync(url).ContinueWith(t => !t.IsFaulted).Result));

            Assert.Equal("get /hello?name=x", await http.GetStringAsync(url));
            HttpResponseMessage post = await http.PostAsync(url, new StringContent("{\"温度\":1}"));
            Assert.Equal("post {\"温度\":1}", await post.Content.ReadAsStringAsync());
            // The POST handler called WriteSuccess without a content type, and the response comes
            // back as application/json.
            Assert.Equal("application/json", post.Content.Headers.ContentType.MediaType);
            HttpResponseMessage put = await http.PutAsync(url, new StringContent("x"));
            // There are handlers only for GET and POST, so a PUT answers 404.
            Assert.Equal(HttpStatusCode.NotFound, put.StatusCode);
        }
    }
}
