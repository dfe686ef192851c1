// Stand-in for the Nancy web framework (no registry serves it): model binding, FluentValidation lookup and validation results.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FluentValidation;
using Nancy.Extensions;
using Nancy.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nancy.Validation
{
    /// <summary>
    /// One validation error of a member.
    /// </summary>
    public class ModelValidationError
    {
        /// <summary>
        /// Creates the error for a member name and message.
        /// </summary>
        public ModelValidationError(string memberName, string errorMessage)
        {
            MemberNames = new[] { memberName };
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// The names of the members in error.
        /// </summary>
        public IEnumerable<string> MemberNames { get; }

        /// <summary>
        /// The message.
        /// </summary>
        public string ErrorMessage { get; }

        /// <summary>
        /// The message.
        /// </summary>
        public override string ToString()
        {
            return ErrorMessage;
        }
    }

    /// <summary>
    /// Validation errors grouped by member name; valid when there are none.
    /// </summary>
    public class ModelValidationResult
    {
        /// <summary>
        /// A valid result.
        /// </summary>
        public ModelValidationResult()
            : this(new Dictionary<string, IList<ModelValidationError>>())
        {
        }

        /// <summary>
        /// A result with the given errors.
        /// </summary>
        public ModelValidationResult(IDictionary<string, IList<ModelValidationError>> errors)
        {
            Errors = errors ?? new Dictionary<string, IList<ModelValidationError>>();
        }

        /// <summary>
        /// The errors by member name.
        /// </summary>
        public IDictionary<string, IList<ModelValidationError>> Errors { get; }

        /// <summary>
        /// Whether there are no errors.
        /// </summary>
        public bool IsValid => Errors.Count == 0;

        /// <summary>
        /// "Member: message" lines, or "Valid".
        /// </summary>
        public override string ToString()
        {
            return IsValid ? "Valid" : string.Join(Environment.NewLine, Errors.SelectMany(pair => pair.Value.Select(error => pair.Key + ": " + error.ErrorMessage)));
        }
    }
}

namespace Nancy.Validation.FluentValidation
{
    /// <summary>
    /// Marker registered by the application to ask for FluentValidation validators; binding always uses them.
    /// </summary>
    public interface IFluentAdapterFactory
    {
    }

    /// <summary>
    /// The default marker implementation.
    /// </summary>
    public class DefaultFluentAdapterFactory : IFluentAdapterFactory
    {
    }
}

namespace Nancy.ModelBinding
{
    /// <summary>
    /// Binds request data to models: a JSON body whose shape fits the model, then form fields, route parameters and the query.
    /// </summary>
    public static class ModuleExtensions
    {
        private static readonly ConcurrentDictionary<Type, IValidator> _validators = new ConcurrentDictionary<Type, IValidator>();
        private static readonly Regex _keyPart = new Regex(@"\[(\d{1,4})\]|([^.\[\]]+)", RegexOptions.Compiled);

        /// <summary>
        /// Creates a <typeparamref name="T"/> from the request. A JSON object body fills an object (a JSON array a list);
        /// form, route and query values (keys like <c>Name</c>, <c>Items[0].Name</c> or <c>[0].Name</c>) fill what the body lacks.
        /// Values that do not convert are left at their defaults.
        /// </summary>
        public static T Bind<T>(this NancyModule module)
        {
            return (T)Bind(typeof(T), module.Context);
        }

        /// <summary>
        /// Binds a <typeparamref name="T"/> and validates it with the FluentValidation validator of <typeparamref name="T"/> found in the
        /// loaded assemblies; its errors are added to the module's <see cref="NancyModule.ModelValidationResult"/>.
        /// </summary>
        public static T BindAndValidate<T>(this NancyModule module)
        {
            T model = module.Bind<T>();
            IValidator validator = _validators.GetOrAdd(typeof(T), FindValidator);
            if (validator != null)
            {
                var errors = new Dictionary<string, IList<ModelValidationError>>(module.ModelValidationResult.Errors);
                foreach (var failure in validator.Validate(new ValidationContext<object>(model)).Errors)
                {
                    if (!errors.TryGetValue(failure.PropertyName, out IList<ModelValidationError> list))
                    {
                        errors[failure.PropertyName] = list = new List<ModelValidationError>();
                    }
                    list.Add(new ModelValidationError(failure.PropertyName, failure.ErrorMessage));
                }
                module.ModelValidationResult = new ModelValidationResult(errors);
            }
            return model;
        }

        private static IValidator FindValidator(Type modelType)
        {
            Type validatorType = typeof(IValidator<>).MakeGenericType(modelType).ConcreteTypesOf().FirstOrDefault(type => type.GetConstructor(Type.EmptyTypes) != null);
            return validatorType == null ? null : (IValidator)Activator.CreateInstance(validatorType);
        }

        private static object Bind(Type type, NancyContext context)
        {
            var fields = new JObject();
            var indexed = new JArray();
            Request request = context.Request;
            foreach (DynamicDictionary source in new DynamicDictionary[] { request.Query, context.Parameters, request.Form })
            {
                foreach (var pair in source.Pairs)
                {
                    var path = _keyPart.Matches(pair.Key).Select(match => match.Groups[1].Success ? (object)int.Parse(match.Groups[1].Value) : match.Groups[2].Value).ToList();
                    if (path.Count > 0)
                    {
                        Set(path[0] is int ? indexed : fields, path, pair.Value?.ToString());
                    }
                }
            }

            JToken body = request.Json;
            JObject merged = body is JObject bodyObject ? (JObject)bodyObject.DeepClone() : new JObject();
            foreach (var field in fields.Properties())
            {
                if (merged.GetValue(field.Name, StringComparison.OrdinalIgnoreCase) == null)
                {
                    merged[field.Name] = field.Value;
                }
            }

            bool isList = type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type) && !typeof(IDictionary).IsAssignableFrom(type);
            JToken token = !isList ? merged
                : body as JArray ?? (indexed.Count > 0 ? indexed : null)
                ?? merged.Properties().Select(property => property.Value).OfType<JArray>().FirstOrDefault(array => array.Any(item => item is JObject))
                ?? new JArray();

            var serializer = JsonSerializer.CreateDefault();
            serializer.Error += (sender, args) => args.ErrorContext.Handled = true;
            return token.ToObject(type, serializer) ?? Activator.CreateInstance(type);
        }

        /// <summary>
        /// Stores <paramref name="value"/> at a path of names and indexes, creating objects and arrays on the way.
        /// </summary>
        private static void Set(JToken node, IList<object> path, string value)
        {
            for (int i = 0; i < path.Count; i++)
            {
                bool last = i == path.Count - 1;
                JToken fresh = last ? new JValue(value) : path[i + 1] is int ? new JArray() : new JObject();
                JToken existing;
                if (path[i] is int index && node is JArray array)
                {
                    while (array.Count <= index)
                    {
                        array.Add(JValue.CreateNull());
                    }
                    existing = array[index];
                    if (last || existing.Type != fresh.Type)
                    {
                        array[index] = existing = fresh;
                    }
                }
                else if (path[i] is string name && node is JObject obj)
                {
                    existing = obj[name];
                    if (last || existing == null || existing.Type != fresh.Type)
                    {
                        obj[name] = existing = fresh;
                    }
                }
                else
                {
                    return;
                }
                node = existing;
            }
        }
    }
}
