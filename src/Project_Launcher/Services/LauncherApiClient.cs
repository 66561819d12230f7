/*
 * Wraps one HttpClient for the launcher's JSON API. GetJsonAsync and SendJsonAsync send a request
 * with no body, make up to three attempts on connection failures, timeouts and transient status
 * codes, and deserialize the body into T. SendRawAsync sends once and returns the raw response.
 * Each attempt sends a fresh copy made by CloneRequest and reads the body through
 * ReadContentWithLimitAsync, which caps its size. A non-success status becomes a readable message
 * through BuildServerErrorMessage. Failures surface as LauncherApiException, which carries the
 * HTTP status when one was received.
 */
namespace Project_Launcher.Services
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Net;
   using System.Net.Http;
   using System.Net.Http.Headers;
   using System.Text.Json;
   using System.Threading;
   using System.Threading.Tasks;

   /// <summary>
   /// Pairs a deserialized body with the response headers that CopyHeaders flattened to one
   /// comma-joined string per name.
   /// </summary>
   internal sealed class ApiJsonResponse<T>
   {
      public ApiJsonResponse(T value, IReadOnlyDictionary<string, string> headers)
      {
         Value = value;
         Headers = headers;
      }

      public T Value { get; }
      public IReadOnlyDictionary<string, string> Headers { get; }

      /// <summary>
      /// Scans linearly with an ordinal case-insensitive match, so the lookup ignores case even
      /// when the dictionary passed in was built case-sensitively; returns null when no header
      /// matches.
      /// </summary>
      public string? GetHeader(string name)
      {
         foreach (KeyValuePair<string, string> header in Headers)
         {
            if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
            {
               return header.Value;
            }
         }
         return null;
      }
   }

   internal sealed class LauncherApiClient
   {
      private const int MaxAttempts = 3;
      /// <summary>
      /// The 16 MB cap applies to successful JSON bodies and the 16 KB cap to error bodies; the 16
      /// KB value also sets the read chunk size and the default buffer size.
      /// </summary>
      private const int MaxJsonResponseBytes = 16 * 1024 * 1024;
      private const int MaxErrorResponseBytes = 16 * 1024;
      /// <summary>
      /// Web defaults give camelCase names, and case-insensitive matching lets properties bind
      /// whatever casing the server uses.
      /// </summary>
      private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
      {
         PropertyNameCaseInsensitive = true
      };

      private readonly HttpClient client;

      public LauncherApiClient(TimeSpan timeout)
      {
         // The connect timeout is the overall timeout capped at five seconds: 10 s gives 5 s, and
         // 3 s stays 3 s.
         TimeSpan connectTimeout = timeout <= TimeSpan.FromSeconds(5) ? timeout : TimeSpan.FromSeconds(5);
         // Pooled connections are recycled after five minutes and dropped after two idle minutes,
         // so a long-lived client opens fresh connections from time to time.
         SocketsHttpHandler handler = new()
         {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            ConnectTimeout = connectTimeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            MaxConnectionsPerServer = 16
         };

         // Requests ask for HTTP/2 but accept a lower version when the server does not offer it.
         client = new HttpClient(handler)
         {
            Timeout = timeout,
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
         };
         client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
         client.DefaultRequestHeaders.UserAgent.ParseAdd("MTA-X-Launcher/1.0");
      }

      /// <summary>
      /// Builds a GET request, runs it through the retrying SendJsonAsync and discards the headers.
      /// </summary>
      public async Task<T> GetJsonAsync<T>(string url, CancellationToken cancellationToken = default)
      {
         using HttpRequestMessage request = new(HttpMethod.Get, url);
         return (await SendJsonAsync<T>(request, cancellationToken)).Value;
      }

      /// <summary>
      /// The caller keeps ownership of the request; only clones of it are sent. A request with
      /// content makes CloneRequest throw InvalidOperationException, which none of the catch
      /// clauses below handle.
      /// </summary>
      public async Task<ApiJsonResponse<T>> SendJsonAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken = default)
      {
         Exception? lastException = null;

         for (int attempt = 1; attempt <= MaxAttempts; attempt++)
         {
            HttpResponseMessage? response = null;
            Dictionary<string, string>? headers = null;
            try
            {
               // A fresh clone is needed for every attempt because an HttpRequestMessage can be
               // sent only once. Reading headers first lets the body be streamed against the size
               // cap.
               response = await client.SendAsync(CloneRequest(request), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
               if (response.IsSuccessStatusCode)
               {
                  headers = CopyHeaders(response);
                  string json = await ReadContentWithLimitAsync(response.Content, MaxJsonResponseBytes, cancellationToken);
                  // A body of JSON null deserializes to null, so Value can be null despite the
                  // suppression.
                  return new ApiJsonResponse<T>(JsonSerializer.Deserialize<T>(json, JsonOptions)!, headers);
               }

               // Status 408, 429 and any 5xx get another try while attempts remain. The delay
               // honours a short Retry-After, and `continue` skips the generic delay at the loop
               // bottom, so each retry waits once.
               if (attempt < MaxAttempts && IsTransientStatusCode(response.StatusCode))
               {
                  await DelayBeforeRetry(attempt, response.Headers.RetryAfter, cancellationToken);
                  continue;
               }

               // A non-transient status, or a transient one on the third attempt, ends here. The
               // catch filter below then does not match, so the exception reaches the caller with
               // its status code.
               throw new LauncherApiException(await BuildServerErrorMessage(response, cancellationToken))
               {
                  StatusCode = response.StatusCode
               };
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
               // Only a timeout from HttpClient.Timeout is retried; when the caller's own token is
               // cancelled the exception propagates at once.
               lastException = exception;
            }
            catch (TimeoutException exception)
            {
               lastException = exception;
            }
            catch (HttpRequestException exception)
            {
               lastException = exception;
            }
            catch (LauncherApiException exception) when (attempt < MaxAttempts && IsTransientStatusCode(exception.StatusCode ?? HttpStatusCode.ServiceUnavailable))
            {
               // Catches exceptions from the try that carry a transient status or none. A missing
               // status counts as 503, so the size-limit error from ReadContentWithLimitAsync is
               // retried on the first two attempts.
               lastException = exception;
            }
            finally
            {
               // Disposes each attempt's response, including the successful one after its body has
               // been deserialized.
               response?.Dispose();
            }

            // Only caught exceptions reach this point, so the backoff ignores Retry-After here.
            if (attempt < MaxAttempts)
            {
               await DelayBeforeRetry(attempt, null, cancellationToken);
            }
         }

         // Reached only when the third attempt also ends in a timeout, TimeoutException or
         // HttpRequestException; the last of these becomes the inner exception.
         throw new LauncherApiException("Не удалось подключиться к серверу после нескольких попыток.", lastException);
      }

      /// <summary>
      /// Sends once, with no retry, cloning or size limit. The caller owns the returned response
      /// whatever its status, and only timeouts and connection errors are turned into
      /// LauncherApiException.
      /// </summary>
      public async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken = default)
      {
         try
         {
            return await client.SendAsync(request, completionOption, cancellationToken);
         }
         catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
         {
            throw new LauncherApiException("Превышено время ожидания ответа сервера.", exception);
         }
         catch (HttpRequestException exception)
         {
            throw new LauncherApiException("Не удалось подключиться к серверу: " + exception.Message, exception);
         }
      }

      private static Dictionary<string, string> CopyHeaders(HttpResponseMessage response)
      {
         Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
         foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers)
         {
            // Several values of one header are joined with commas.
            headers[header.Key] = string.Join(",", header.Value);
         }
         // Content headers are copied second, so they replace a response header of the same name.
         foreach (KeyValuePair<string, IEnumerable<string>> header in response.Content.Headers)
         {
            headers[header.Key] = string.Join(",", header.Value);
         }
         return headers;
      }

      /// <summary>
      /// Copies method, URI, version, version policy and headers, but refuses any content, because
      /// a consumed body stream could not be sent again.
      /// </summary>
      private static HttpRequestMessage CloneRequest(HttpRequestMessage source)
      {
         HttpRequestMessage clone = new(source.Method, source.RequestUri)
         {
            Version = source.Version,
            VersionPolicy = source.VersionPolicy
         };
         foreach (KeyValuePair<string, IEnumerable<string>> header in source.Headers)
         {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
         }

         if (source.Content != null)
         {
            throw new InvalidOperationException("Повтор запросов с телом не поддерживается.");
         }
         return clone;
      }

      /// <summary>
      /// 408 Request Timeout, 429 Too Many Requests and every status from 500 up are treated as
      /// worth retrying.
      /// </summary>
      private static bool IsTransientStatusCode(HttpStatusCode statusCode)
      {
         return statusCode == HttpStatusCode.RequestTimeout
            || statusCode == HttpStatusCode.TooManyRequests
            || (int)statusCode >= 500;
      }

      private static Task DelayBeforeRetry(int attempt, RetryConditionHeaderValue? retryAfter, CancellationToken cancellationToken)
      {
         // Only the delta form of Retry-After is honoured, and only between zero and ten seconds;
         // a date form or a longer wait falls back to exponential backoff.
         if (retryAfter?.Delta is TimeSpan retryDelay && retryDelay > TimeSpan.Zero && retryDelay <= TimeSpan.FromSeconds(10))
         {
            return Task.Delay(retryDelay, cancellationToken);
         }

         // Attempt 1 waits 350 ms plus 80–259 ms of jitter (430–609 ms), and attempt 2 waits 700
         // ms plus jitter (780–959 ms).
         double exponentialDelay = 350.0 * Math.Pow(2, attempt - 1);
         int jitter = Random.Shared.Next(80, 260);
         return Task.Delay(TimeSpan.FromMilliseconds(exponentialDelay + jitter), cancellationToken);
      }

      /// <summary>
      /// Prefers a non-blank string "message" property from a JSON body, then a raw body of up to
      /// 240 characters, and otherwise falls back to the status code and reason phrase.
      /// </summary>
      private static async Task<string> BuildServerErrorMessage(HttpResponseMessage response, CancellationToken cancellationToken)
      {
         string fallback = $"Сервер вернул ошибку {(int)response.StatusCode} ({response.ReasonPhrase}).";
         string content;
         try
         {
            content = await ReadContentWithLimitAsync(response.Content, MaxErrorResponseBytes, cancellationToken);
         }
         catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
         {
            // Cancellation by the caller propagates. Any other read failure, including an error
            // body over 16 KB, yields the fallback text.
            throw;
         }
         catch
         {
            return fallback;
         }

         if (string.IsNullOrWhiteSpace(content))
         {
            return fallback;
         }

         try
         {
            using JsonDocument document = JsonDocument.Parse(content);
            // TryGetProperty throws when the root is not an object; the empty catch absorbs that
            // and invalid JSON alike, so both fall through to the length check.
            if (document.RootElement.TryGetProperty("message", out JsonElement message)
               && message.ValueKind == JsonValueKind.String
               && !string.IsNullOrWhiteSpace(message.GetString()))
            {
               return message.GetString()!;
            }
         }
         catch
         {
         }

         // For example, a 5 KB HTML error page yields the fallback, while a short plain-text
         // reason is shown as sent.
         return content.Length <= 240 ? content : fallback;
      }

      /// <summary>
      /// Reads the whole body into memory, failing once it would exceed maxBytes, then decodes it
      /// with the declared charset or UTF-8.
      /// </summary>
      private static async Task<string> ReadContentWithLimitAsync(HttpContent content, int maxBytes, CancellationToken cancellationToken)
      {
         long? declaredLength = content.Headers.ContentLength;
         // A declared Content-Length over the cap fails before any byte is read; the running check
         // in the loop covers bodies with no length or a wrong one.
         if (declaredLength.HasValue && declaredLength.Value > maxBytes)
         {
            throw new LauncherApiException($"Ответ сервера превышает допустимый размер {maxBytes / 1048576} МБ.");
         }

         await using Stream source = await content.ReadAsStreamAsync(cancellationToken);
         using MemoryStream buffer = new(Math.Min(maxBytes, declaredLength > 0 ? checked((int)declaredLength.Value) : MaxErrorResponseBytes));
         // The buffer starts at the declared length capped at maxBytes, or at 16 KB when no
         // positive length is declared. Reads happen in 16 KB chunks.
         byte[] chunk = new byte[MaxErrorResponseBytes];
         while (true)
         {
            int read = await source.ReadAsync(chunk.AsMemory(0, chunk.Length), cancellationToken);
            if (read <= 0)
            {
               break;
            }
            // The check runs before writing, so the buffer never holds more than maxBytes; a body
            // of exactly maxBytes is accepted.
            if (buffer.Length + read > maxBytes)
            {
               throw new LauncherApiException($"Ответ сервера превышает допустимый размер {maxBytes / 1048576} МБ.");
            }
            buffer.Write(chunk, 0, read);
         }

         System.Text.Encoding encoding = System.Text.Encoding.UTF8;
         // Surrounding quotes are trimmed from the charset. An encoding name the runtime does not
         // recognise throws ArgumentException and leaves UTF-8 in place.
         string? declaredCharset = content.Headers.ContentType?.CharSet?.Trim('"');
         if (!string.IsNullOrWhiteSpace(declaredCharset))
         {
            try { encoding = System.Text.Encoding.GetEncoding(declaredCharset); }
            catch (ArgumentException) { }
         }

         // GetBuffer avoids a copy, and only the first Length bytes are decoded because the
         // underlying array can be larger.
         string decoded = encoding.GetString(buffer.GetBuffer(), 0, checked((int)buffer.Length));
         // GetString keeps a byte-order mark as a leading U+FEFF character, which would otherwise
         // make the JSON parser reject the text.
         return decoded.Length > 0 && decoded[0] == '\uFEFF' ? decoded[1..] : decoded;
      }
   }

   internal sealed class LauncherApiException : Exception
   {
      public LauncherApiException(string message, Exception? innerException = null) : base(message, innerException)
      {
      }

      /// <summary>
      /// Null when the failure happened before any HTTP status was received, for example a
      /// size-limit or connection error.
      /// </summary>
      public HttpStatusCode? StatusCode { get; init; }
   }
}
