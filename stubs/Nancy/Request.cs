// Stand-in for the Nancy web framework (no registry serves it): the request, its context and the dynamic dictionaries for query, form and route values.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using Nancy.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nancy
{
    /// <summary>
    /// An incoming request as handed to a route.
    /// </summary>
    public class Request
    {
        private JToken _json;
        private bool _jsonRead;

        /// <summary>
        /// The full URL as the client asked for it.
        /// </summary>
        public string Url { get; internal set; }

        /// <summary>
        /// The HTTP method (GET, POST, ...).
        /// </summary>
        internal string Method { get; set; }

        /// <summary>
        /// The path below the host's base URI, starting with '/'.
        /// </summary>
        internal string Path { get; set; }

        /// <summary>
        /// Query string values by case-insensitive name, e.g. <c>Request.Query.Guid</c> or <c>Request.Query["Guid"]</c>.
        /// </summary>
        public dynamic Query { get; internal set; } = new DynamicDictionary();

        /// <summary>
        /// Form fields (url-encoded or multipart) by case-insensitive name.
        /// </summary>
        public dynamic Form { get; internal set; } = new DynamicDictionary();

        /// <summary>
        /// Files uploaded in a multipart form, in the order sent.
        /// </summary>
        public IEnumerable<HttpFile> Files { get; internal set; } = new List<HttpFile>();

        /// <summary>
        /// The request body (empty for forms, whose content is in <see cref="Form"/> and <see cref="Files"/>).
        /// </summary>
        internal Stream Body { get; set; } = new MemoryStream();

        /// <summary>
        /// The body parsed as JSON, or null when it is empty or not JSON.
        /// </summary>
        internal JToken Json
        {
            get
            {
                if (!_jsonRead)
                {
                    _jsonRead = true;
                    try
                    {
                        Body.Position = 0;
                        string text = new StreamReader(Body).ReadToEnd();
                        _json = text.Trim().Length == 0 ? null : JToken.Parse(text);
                    }
                    catch (JsonException)
                    {
                        _json = null;
                    }
                    Body.Position = 0;
                }
                return _json;
            }
        }
    }

    /// <summary>
    /// A file uploaded in a multipart form.
    /// </summary>
    public class HttpFile
    {
        internal HttpFile(string name, Stream value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// The file name the client gave.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The file's contents.
        /// </summary>
        public Stream Value { get; }
    }

    /// <summary>
    /// Everything about one request: the request, the response being built, per-request items and the validation result.
    /// </summary>
    public class NancyContext
    {
        /// <summary>
        /// The request.
        /// </summary>
        public Request Request { get; internal set; }

        /// <summary>
        /// The response so far (set after the route ran); status code handlers and the after-request pipeline may replace or change it.
        /// </summary>
        public Response Response { get; set; }

        /// <summary>
        /// Values shared by the pipelines and handlers of this request.
        /// </summary>
        public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();

        /// <summary>
        /// The validation result of the models bound in this request; valid until a validation adds errors.
        /// </summary>
        public ModelValidationResult ModelValidationResult { get; set; } = new ModelValidationResult();

        /// <summary>
        /// The route's captured parameters.
        /// </summary>
        internal DynamicDictionary Parameters { get; set; } = new DynamicDictionary();
    }

    /// <summary>
    /// A case-insensitive name/value bag read dynamically: a missing name gives a value whose <c>HasValue</c> is false and that equals null.
    /// </summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The value stored under <paramref name="name"/>, wrapped in a <see cref="DynamicDictionaryValue"/>.
        /// </summary>
        public dynamic this[string name]
        {
            get
            {
                return new DynamicDictionaryValue(_values.TryGetValue(name, out object value) ? value : null);
            }
            set
            {
                _values[name] = value is DynamicDictionaryValue wrapped ? wrapped.Value : value;
            }
        }

        /// <summary>
        /// The stored names and raw values (used for model binding).
        /// </summary>
        internal IEnumerable<KeyValuePair<string, object>> Pairs => _values;

        /// <inheritdoc />
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }
    }

    /// <summary>
    /// One value of a <see cref="DynamicDictionary"/>; converts to string and compares with null.
    /// </summary>
    public class DynamicDictionaryValue
    {
        internal DynamicDictionaryValue(object value)
        {
            Value = value;
        }

        /// <summary>
        /// The raw value, or null when the name was missing.
        /// </summary>
        public object Value { get; }

        /// <summary>
        /// Whether the name was present.
        /// </summary>
        public bool HasValue => Value != null;

        /// <summary>
        /// The value as text, or null when missing.
        /// </summary>
        public static implicit operator string(DynamicDictionaryValue value)
        {
            return value?.Value?.ToString();
        }

        /// <summary>
        /// Compares the raw value with another value (a missing value equals null).
        /// </summary>
        public static bool operator ==(DynamicDictionaryValue value, object other)
        {
            object left = value?.Value;
            object right = other is DynamicDictionaryValue wrapped ? wrapped.Value : other;
            return left == null ? right == null : left.Equals(right) || left.ToString() == right?.ToString();
        }

        /// <summary>
        /// The negation of ==.
        /// </summary>
        public static bool operator !=(DynamicDictionaryValue value, object other)
        {
            return !(value == other);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return this == obj;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return Value?.GetHashCode() ?? 0;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return Value?.ToString();
        }
    }
}
