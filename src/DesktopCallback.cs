/*
 * Listens on a loopback TCP port for one browser redirect that carries a sign-in code, checks it,
 * and passes the code to a caller-supplied sign-in callback. The constructor binds the port, so
 * the caller reads Port to build the redirect URL before calling Wait. Wait accepts connections in
 * a loop and gives each up to three seconds to send a request that ReadCode accepts. It then
 * answers with a plain-text page through Reply. Cancellation calls Dispose, which stops the
 * listener, so a pending accept fails and Wait throws OperationCanceledException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
internal sealed class DesktopCallback : IDisposable {
/// <summary>
/// The request line must match exactly: state, then code, each 64 lowercase hex characters, with no
/// other query parameters.
/// </summary>
static readonly Regex Callback = new Regex(@"\AGET /looppair/callback\?state=([a-f0-9]{64})&code=([a-f0-9]{64}) HTTP/1\.[01]\z",RegexOptions.CultureInvariant);
internal int Port { get; private set; }
private readonly TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback,0);
/// <summary>
/// Port 0 lets the operating system pick a free port, and Port reads back the one actually bound.
/// </summary>
internal DesktopCallback(){listener.ExclusiveAddressUse=true;listener.Start();Port=((System.Net.IPEndPoint)listener.LocalEndpoint).Port;}
internal async Task Wait(string state,Func<string,Task> signIn,CancellationToken cancellation){
using(cancellation.Register(Dispose))while(!cancellation.IsCancellationRequested){
TcpClient client;try{client=await listener.AcceptTcpClientAsync();}catch(SocketException){cancellation.ThrowIfCancellationRequested();throw;}catch(ObjectDisposedException){cancellation.ThrowIfCancellationRequested();throw;}
using(client)using(cancellation.Register(client.Close)){
var stream=client.GetStream();string code;
using(var request=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){
// A client that stalls is closed after three seconds, and the loop waits for the next connection
// instead of failing.
request.CancelAfter(TimeSpan.FromSeconds(3));using(request.Token.Register(client.Close))
try{
code=await ReadCode(stream,state,request.Token);
} catch(IOException){continue;} catch(ObjectDisposedException){continue;} catch(OperationCanceledException){continue;}}
cancellation.ThrowIfCancellationRequested();
if(code==null){await Reply(stream,"400 Bad Request","This LoopPair sign-in link is invalid.",cancellation);continue;}
// The exception is captured so the browser gets an error page before it is rethrown with its
// original stack trace.
ExceptionDispatchInfo failure=null;try{await signIn(code);}catch(Exception ex){failure=ExceptionDispatchInfo.Capture(ex);}
if(failure!=null){
await Reply(stream,"400 Bad Request","Sign-in could not be completed. Return to LoopPair and try again.",cancellation);failure.Throw();}
await Reply(stream,"200 OK","Signed in to LoopPair. You can close this tab and return to the app.",cancellation);
return;}}
cancellation.ThrowIfCancellationRequested();}
private async Task<string> ReadCode(NetworkStream stream,string state,CancellationToken cancellation){
var buffer=new byte[8192];int length=0;
while(length<buffer.Length){
// Bytes accumulate until the blank line ending the headers arrives; a closed connection, or 8192
// bytes without that line, yields null.
int read=await stream.ReadAsync(buffer,length,buffer.Length-length,cancellation);if(read==0)return null;length+=read;
var text=Encoding.ASCII.GetString(buffer,0,length);var end=text.IndexOf("\r\n\r\n",StringComparison.Ordinal);if(end<0)continue;
using(var reader=new StringReader(text.Substring(0,end))){
var match=Callback.Match(reader.ReadLine()??"");
if(!match.Success||!string.Equals(match.Groups[1].Value,state,StringComparison.Ordinal))return null;
var expected="127.0.0.1:"+Port.ToString(CultureInfo.InvariantCulture);bool host=false;string line;
while((line=reader.ReadLine())!=null)if(line.StartsWith("Host:",StringComparison.OrdinalIgnoreCase)){if(host||!string.Equals(line.Substring(5).Trim(),expected,StringComparison.Ordinal))return null;host=true;}
return host?match.Groups[2].Value:null;}}
return null;}
private static async Task Reply(NetworkStream stream,string status,string message,CancellationToken cancellation){
var body="\r\n"+message+"\r\n";
// Content-Length counts the body's UTF-8 bytes: the 38-character "invalid" message plus two CRLFs
// gives 42.
var response="HTTP/1.1 "+status+"\r\nConnection: close\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: "+Encoding.UTF8.GetByteCount(body).ToString(CultureInfo.InvariantCulture)+"\r\n\r\n"+body;
var bytes=Encoding.UTF8.GetBytes(response);
try{
await stream.WriteAsync(bytes,0,bytes.Length,cancellation);
}catch(IOException){}catch(ObjectDisposedException){}catch(OperationCanceledException){}}
public void Dispose(){listener.Stop();}}
