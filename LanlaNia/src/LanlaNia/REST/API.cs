/*
 * Wraps an HttpClient for a JSON REST service. The constructor fixes the base address and an
 * Authorization header. Each public call builds a relative URL from escaped table, view or column
 * names plus a query string, then sends it through GetAsync or PostAsync. Those helpers pass the
 * response to ProcessResultAsync, which deserializes success bodies with the source-generated
 * serializer context and turns JSON error bodies into ApiException. Every call shares the one
 * client until Dispose sets it to null; after that each request throws ObjectDisposedException.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace LanlaNia.REST;
public class API: IDisposable
{
  private HttpClient? client;

  public API( Uri url, string token, string password, HttpMessageHandler? handler = null ) {
    if ( url.AbsolutePath.EndsWith( "/" ) is not true )
      url = new Uri( url + "/" );
    // A token of 32 hex digits with no hyphens and an empty password is sent as a Bearer token;
    // any other pair goes out as Basic credentials, token:password encoded in UTF-8 and then
    // Base64.
    bool isApiToken = Guid.TryParseExact( token, "N", out _ ) && string.IsNullOrEmpty( password );
    // The client disposes the handler only when it created that handler itself; a handler passed
    // in stays owned by the caller.
    client =
      new HttpClient( handler ?? new HttpClientHandler() { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate },
        handler == null ) { BaseAddress = url };
    client.DefaultRequestHeaders.Authorization = isApiToken ? new AuthenticationHeaderValue( "Bearer", token ) :
      new AuthenticationHeaderValue( "Basic", Convert.ToBase64String( Encoding.UTF8.GetBytes( $"{token}:{password}" ) ) );
  }

  public void Dispose() {
    Dispose( true );
    GC.SuppressFinalize( this );
  }

  protected virtual void Dispose( bool disposing ) {
    if ( disposing ) {
      // Setting the field to null is what makes later requests throw ObjectDisposedException
      // instead of using a disposed client.
      client?.Dispose();
      client = null;
    }
  }

  public HttpClient? Client => client;

  public Task<User> UserAsync( CancellationToken token = default ) =>
    GetAsync<User>( "user.json", token );

  public Task<Database> DescribeAsync( CancellationToken token = default ) =>
    GetAsync<Database>( "describe.json", token );

  public Task<Table> DescribeAsync( string table, CancellationToken token = default ) =>
    GetAsync<Table>( $"{EncodeUriPath( table )}/describe.json", token );

  /// <summary>
  /// top and skip default to 0, not null, so a call with only a table name still sends both: table
  /// Orders gives Orders/select.json?top=0&amp;skip=0. Pass null to leave either out.
  /// </summary>
  public Task<IEnumerable<DataRecord>> SelectAsync( string table, string? view = null,
    IEnumerable<string>? columns = null, string? filter = null, IEnumerable<string>? sort = null,
    int? top = default( int ), int? skip = default( int ), CancellationToken token = default ) {
    StringBuilder url = new StringBuilder();
    url.Append( EncodeUriPath( table ) );
    if ( view != null && view != string.Empty )
      url.Append( '/' ).Append( EncodeUriPath( view ) );
    url.Append( "/select.json" );
    // Records whether a '?' has been written, so NextSeparator puts '?' before the first parameter
    // and '&' before every later one.
    bool queryStarted = false;
    if ( top != null )
      url.Append( NextSeparator( ref queryStarted ) ).Append( "top=" ).Append( top.Value );
    if ( skip != null )
      url.Append( NextSeparator( ref queryStarted ) ).Append( "skip=" ).Append( skip.Value );
    if ( filter != null )
      url.Append( NextSeparator( ref queryStarted ) ).Append( "filter=" ).Append( Uri.EscapeDataString( filter ) );
    if ( columns != null )
      foreach ( string column in columns )
        url.Append( NextSeparator( ref queryStarted ) ).Append( "column=" ).Append( Uri.EscapeDataString( column ) );
    if ( sort != null )
      foreach ( string expr in sort )
        url.Append( NextSeparator( ref queryStarted ) ).Append( "sort=" ).Append( Uri.EscapeDataString( expr ) );
    return GetAsync<IEnumerable<DataRecord>>( url.ToString(), token );
  }

  /// <summary>
  /// All column parameters come first, then all id parameters: columns A and B with ids 1 and 2 on
  /// table T give T/retrieve.json?column=A&amp;column=B&amp;id=1&amp;id=2.
  /// </summary>
  public Task<IEnumerable<DataRecord>> RetrieveAsync( string table, IEnumerable<string> columns,
    IEnumerable<int> id, CancellationToken token = default ) =>
    GetAsync<IEnumerable<DataRecord>>( EncodeUriPath( table ) + "/retrieve.json?" +
      string.Join( "&", columns.Select( ( string column ) => "column=" + Uri.EscapeDataString( column ) ) ) + "&" +
      string.Join( "&", id.Select( ( int id ) => "id=" + id.ToString() ) ), token );

  public Task<IEnumerable<Updated>> UpdatedAsync( string table, DateTimeOffset? from = null,
    DateTimeOffset? to = null, CancellationToken token = default ) {
    string url = EncodeUriPath( table ) + "/updated.json";
    // The 'o' round-trip format is escaped in full, so the '+' of a positive offset is sent as %2B
    // rather than read as a space.
    if ( from.HasValue || to.HasValue ) {
      if ( from.HasValue )
        url += "?from=" + Uri.EscapeDataString( from.Value.ToString( "o" ) );
      if ( to.HasValue )
        url += ( from.HasValue ? "&to=" : "?to=" ) + Uri.EscapeDataString( to.Value.ToString( "o" ) );
    }

    return GetAsync<IEnumerable<Updated>>( url, token );
  }

  /// <summary>
  /// Returns the raw response so the caller can read the attachment body and must dispose it; a
  /// failure status throws HttpRequestException from EnsureSuccessStatusCode.
  /// </summary>
  public async Task<HttpResponseMessage> AttachmentAsync( string table, string column, int id,
    CancellationToken token = default ) {
    if ( client is null )
      throw new ObjectDisposedException( "API Client is already disposed" );
    string url = EncodeUriPath( table ) + "/" + EncodeUriPath( column ) + "/attachment?id=" + id.ToString();
    HttpResponseMessage response = await client.GetAsync( url, token );
    // A failure status is not handed to the caller, so the response is disposed here.
    if ( !response.IsSuccessStatusCode )
      response.Dispose();
    return response.EnsureSuccessStatusCode();
  }

  public Task<IEnumerable<UpsertStatus>> UpsertAsync( string table, HttpContent content,
    bool doWorkflow = true, CancellationToken token = default ) =>
    _CreateUpdateUpsertAsync( "upsert", table, content, doWorkflow, token );

  /// <summary>
  /// Asks whether the server already holds a file with this size and SHA-256 hash; the hash is
  /// escaped but not otherwise checked.
  /// </summary>
  public Task<bool> HasFileAsync( long size, string sha256, CancellationToken token = default ) =>
    GetAsync<bool>( $"filehash.json?v=sha256&size={size}&hash={Uri.EscapeDataString( sha256 )}", token );

  /// <summary>
  /// Maps an operation name to table/name.json with the name lowercased, and adds workflow=0 when
  /// doWorkflow is false: upsert on table T without workflow posts to T/upsert.json?workflow=0.
  /// </summary>
  private Task<IEnumerable<UpsertStatus>> _CreateUpdateUpsertAsync( string path, string table, HttpContent content,
    bool doWorkflow, CancellationToken token ) {
    path = EncodeUriPath( table ) + "/" + path.ToLowerInvariant() + ".json";
    if ( !doWorkflow )
      path += "?workflow=0";
    return PostAsync<IEnumerable<UpsertStatus>>( path, content, token );
  }

  /// <summary>
  /// Escapes %, /, \ and ? by hand and then escapes the whole string, so these characters end up
  /// encoded twice: a/b becomes a%2Fb and then a%252Fb, and one decode leaves %2F rather than a
  /// path separator.
  /// </summary>
  private static string EncodeUriPath( string path ) =>
    Uri.EscapeDataString( new StringBuilder( path ).Replace( "%", "%25" ).Replace( "/", "%2F" ).Replace( "\\", "%5C" )
      .Replace( "?", "%3F" ).ToString() );

  /// <summary>
  /// The response is disposed when this method returns, after ProcessResultAsync has read its body.
  /// </summary>
  private async Task<T> GetAsync<T>( string method, CancellationToken token ) {
    if ( client is null )
      throw new ObjectDisposedException( "API Client is already disposed" );
    using HttpResponseMessage response = await client.GetAsync( method, token );
    return await ProcessResultAsync<T>( response );
  }

  private async Task<T> PostAsync<T>( string method, HttpContent content, CancellationToken token ) {
    if ( client is null )
      throw new ObjectDisposedException( "API Client is already disposed" );
    using HttpResponseMessage response = await client.PostAsync( method, content, token );
    return await ProcessResultAsync<T>( response );
  }

  /// <summary>
  /// Success bodies deserialize to T. A failure with an application/json body throws ApiException
  /// built from its ErrorStatus, and any other failure throws HttpRequestException from
  /// EnsureSuccessStatusCode.
  /// </summary>
  private static async Task<T> ProcessResultAsync<T>( HttpResponseMessage response ) {
    using Stream stream = await response.Content.ReadAsStreamAsync();
    if ( response.IsSuccessStatusCode )
      return (T)JsonSerializer.Deserialize( stream, typeof(T),
        BackupRestoreJsonSerializerContext.RestApiDefault )!;
    if ( response.Content.Headers.ContentType?.MediaType == "application/json" )
      throw new ApiException( JsonSerializer.Deserialize<ErrorStatus>( stream, BackupRestoreJsonSerializerContext.RestApiDefault.ErrorStatus )! );
    response.EnsureSuccessStatusCode();
    return default( T )!;
  }

  internal static char NextSeparator( ref bool queryStarted ) {
    if ( queryStarted )
      return '&';
    queryStarted = true;
    return '?';
  }
}
// ReSharper disable once PartialTypeWithSinglePart
internal partial class BackupRestoreJsonSerializerContext: JsonSerializerContext;
