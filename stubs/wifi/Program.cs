// Stand-in for CydeDor's Wi-Fi helper, CydeDor.Wifi.exe, which LoopPair starts with
// "--desktop-child" (and "--internet" for internet sharing) to share this PC's audio with a phone.
// It serves the listening link on 127.0.0.1 and reports a phone opening and closing it, but
// streams no audio. Internet sharing reads the member's token on standard input and asks the
// account service (CYDEDOR_ACCOUNT_SITE) for the relay plan first: exit code 3 for a rejected
// session, 4 for no paid plan, pass or voucher time, 1 when the service can't be reached. It exits
// with 0 when its standard input closes.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using QRCoder;

static class Program
{
    static int Main(string[] args)
    {
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            if (new AssemblyName(e.Name).Name != "QRCoder") return null;
            using (var stream = typeof(Program).Assembly.GetManifestResourceStream("QRCoder.dll"))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return Assembly.Load(copy.ToArray());
            }
        };
        return Share(Array.IndexOf(args, "--internet") >= 0);
    }

    static int Share(bool internet)
    {
        if (internet)
        {
            var token = Console.ReadLine();
            var site = Environment.GetEnvironmentVariable("CYDEDOR_ACCOUNT_SITE") ?? "https://desktop-link.example";
            var request = WebRequest.CreateHttp(site + "/_desktop/relay-summary");
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            try
            {
                using (var response = request.GetResponse())
                using (var body = response.GetResponseStream())
                    if (!((RelaySummary)new DataContractJsonSerializer(typeof(RelaySummary)).ReadObject(body)).Paid) return 4;
            }
            catch (WebException failure) when ((failure.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized) { return 3; }
            catch (WebException failure)
            {
                Console.Error.WriteLine("Could not reach the CydeDor relay service: " + failure.Message);
                return 1;
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var link = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        Console.WriteLine("LINK " + link);
        using (var code = new QRCodeGenerator().CreateQrCode(link, QRCodeGenerator.ECCLevel.M))
            Console.WriteLine("QR " + Convert.ToBase64String(new PngByteQRCode(code).GetGraphic(8)));
        new Thread(() =>
        {
            while (true)
            {
                var phone = listener.AcceptTcpClient();
                new Thread(() => Serve(phone)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        while (Console.ReadLine() != null) { }
        return 0;
    }

    /// <summary>
    /// Answers the phone's request and holds the connection open, as the audio stream would, until
    /// the phone closes it.
    /// </summary>
    static void Serve(TcpClient phone)
    {
        using (phone)
        {
            var stream = phone.GetStream();
            var buffer = new byte[8192];
            var request = "";
            try
            {
                int read;
                while (!request.Contains("\r\n\r\n") && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    request += Encoding.ASCII.GetString(buffer, 0, read);
                if (!request.Contains("\r\n\r\n")) return;
                Console.WriteLine("Phone connected.");
                var page = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\n\r\nLoopPair is sharing this PC's audio.\r\n");
                stream.Write(page, 0, page.Length);
                while (stream.Read(buffer, 0, buffer.Length) > 0) { }
            }
            catch (IOException) { }
            Console.WriteLine("Phone session ended.");
        }
    }

    [DataContract]
    sealed class RelaySummary
    {
        [DataMember(Name = "monthlySubscription")] public bool MonthlySubscription { get; set; }
        [DataMember(Name = "subscriptionPlan")] public string SubscriptionPlan { get; set; }
        [DataMember(Name = "redeemedMinutes")] public long RedeemedMinutes { get; set; }
        [DataMember(Name = "testPassActive")] public bool TestPassActive { get; set; }
        [DataMember(Name = "testPassDays")] public int TestPassDays { get; set; }
        [DataMember(Name = "passDays")] public int PassDays { get; set; }

        internal bool Paid
        {
            get { return !string.IsNullOrEmpty(SubscriptionPlan) || MonthlySubscription || RedeemedMinutes > 0 || TestPassActive || TestPassDays > 0 || PassDays > 0; }
        }
    }
}
