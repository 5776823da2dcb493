/*
 * Maps keys to services for later lookup: either a fixed object returned as is, or a type plus
 * constructor arguments instantiated anew on each resolve. The generic methods key by typeof(T)
 * and the Key methods by any object. Both share one concurrent dictionary, so Register<Foo> and
 * RegisterKey(typeof(Foo)) address the same entry. Resolve methods look up the entry, then build
 * or return the value, and any failure becomes null or default rather than an exception.
 */
using System;
using System.Collections.Concurrent;

namespace CoreLibraries.Common
{
    public class ServiceLocator
    {
        /// <summary>
        /// Values are either a stored object or a boxed ClassCreator; the is-check in each Resolve
        /// tells them apart.
        /// </summary>
        private readonly ConcurrentDictionary<object, object> services = new ConcurrentDictionary<object, object>();

        /// <summary>
        /// Lazy shared instance; the public constructor still permits separate locators.
        /// </summary>
        private static readonly Lazy<ServiceLocator> defaultInstance =
              new Lazy<ServiceLocator>(() => new ServiceLocator());

        public static ServiceLocator Default => defaultInstance.Value;

        /// <summary>
        /// With overwrite false, whatever is registered, instance or creator, is kept; with true,
        /// it is replaced. A type that does not match T only shows later, when the cast in
        /// Resolve&lt;T&gt; fails and default is returned.
        /// </summary>
        public void Register<T>(Type type, bool overwrite = true)
        {
            services.AddOrUpdate(typeof(T),
                (k) => new ClassCreator { Type = type },
                (k, value) =>
                {
                    if (!overwrite)
                        return value;

                    return new ClassCreator { Type = type };
                });
        }

        /// <summary>
        /// createArguments are stored and passed to the matching constructor on every resolve that
        /// brings no arguments of its own.
        /// </summary>
        public void Register<T>(Type type, object[] createArguments, bool overwrite = true)
        {
            services.AddOrUpdate(typeof(T),
                (k) => new ClassCreator { Type = type, Arguments = createArguments },
                (k, value) =>
                {
                    if (!overwrite)
                        return value;

                    return new ClassCreator { Type = type, Arguments = createArguments };
                });
        }

        /// <summary>
        /// The same object is handed out on every resolve, so all callers share one instance.
        /// </summary>
        public void Register<T>(object obj, bool overwrite = true)
        {
            services.AddOrUpdate(typeof(T),
                (k) => obj,
                (k, value) =>
                {
                    return overwrite ? obj : value;
                });
        }

        public void Unregister<T>()
        {
            services.TryRemove(typeof(T), out _);
        }

        /// <summary>
        /// Key variants accept any object as key; a null key makes ConcurrentDictionary throw.
        /// </summary>
        public void RegisterKey(object key, Type type, bool overwrite = true)
        {
            services.AddOrUpdate(key,
                (k) => new ClassCreator { Type = type },
                (k, value) =>
                {
                    if (!overwrite)
                        return value;

                    return new ClassCreator { Type = type };
                });
        }

        public void RegisterKey(object key, Type type, object[] createArguments, bool overwrite = true)
        {
            services.AddOrUpdate(key,
                (k) => new ClassCreator { Type = type, Arguments = createArguments },
                (k, value) =>
                {
                    if (!overwrite)
                        return value;

                    return new ClassCreator { Type = type, Arguments = createArguments };
                });
        }

        public void RegisterKey(object key, object obj, bool overwrite = true)
        {
            services.AddOrUpdate(key,
                (k) => obj,
                (k, value) =>
                {
                    return overwrite ? obj : value;
                });
        }

        public void UnregisterKey(object key)
        {
            services.TryRemove(key, out _);
        }

        /// <summary>
        /// Looks up by runtime Type rather than T; a creator with null Arguments uses the
        /// parameterless constructor.
        /// </summary>
        public object Resolve(Type type)
        {
            if (services.TryGetValue(type, out object value))
            {
                try
                {
                    if (value is ClassCreator)
                    {
                        var ctor = (ClassCreator)value;
                        return Activator.CreateInstance(ctor.Type, ctor.Arguments);
                    }
                    else
                        return value;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// A failing constructor or a cast to the wrong T returns default, for example 0 for int or
        /// null for a class.
        /// </summary>
        public T Resolve<T>()
        {
            if (services.TryGetValue(typeof(T), out object value))
            {
                try
                {
                    if (value is ClassCreator)
                    {
                        var ctor = (ClassCreator)value;
                        return (T)Activator.CreateInstance(ctor.Type, ctor.Arguments);
                    }
                    else
                        return (T)value;
                }
                catch (Exception)
                {
                }
            }
            return default;
        }

        /// <summary>
        /// Gives the type a creator would build, or the runtime type of a stored object, without
        /// creating anything.
        /// </summary>
        public Type ResolveType<T>()
        {
            if (services.TryGetValue(typeof(T), out object value))
            {
                try
                {
                    if (value is ClassCreator)
                    {
                        var ctor = (ClassCreator)value;
                        return ctor.Type;
                    }
                    else
                        return value.GetType();
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// The given arguments replace the stored ones; for a stored object they are ignored.
        /// </summary>
        public T Resolve<T>(object[] createArguments)
        {
            if (services.TryGetValue(typeof(T), out object value))
            {
                try
                {
                    if (value is ClassCreator)
                    {
                        var ctor = (ClassCreator)value;
                        return (T)Activator.CreateInstance(ctor.Type, createArguments);
                    }
                    else
                        return (T)value;
                }
                catch (Exception)
                {
                }
            }
            return default;
        }

        /// <summary>
        /// A null key returns default instead of throwing, unlike RegisterKey.
        /// </summary>
        public T ResolveKey<T>(object key)
        {
            if (key != null && services.TryGetValue(key, out object value))
            {
                try
                {
                    if (value is ClassCreator)
                    {
                        var ctor = (ClassCreator)value;
                        return (T)Activator.CreateInstance(ctor.Type, ctor.Arguments);
                    }
                    else
                        return (T)value;
                }
                catch (Exception)
                {
                }
            }
            return default;
        }

        public T ResolveKey<T>(object key, object[] createArguments)
        {
            if (key != null && services.TryGetValue(key, out object value))
            {
                try
                {
                    if (value is ClassCreator)
                    {
                        var ctor = (ClassCreator)value;
                        return (T)Activator.CreateInstance(ctor.Type, createArguments);
                    }
                    else
                        return (T)value;
                }
                catch (Exception)
                {
                }
            }
            return default;
        }

        public bool Has<T>()
        {
            return services.ContainsKey(typeof(T));
        }

        /// <summary>
        /// A null key returns false before ContainsKey, which would throw on it.
        /// </summary>
        public bool HasKey(object key)
        {
            if (key != null && services.ContainsKey(key))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Holds the type to instantiate and its constructor arguments; the array is kept by
        /// reference, so later changes to it affect future creations.
        /// </summary>
        private struct ClassCreator
        {
            public Type Type { get; set; }
            public object[] Arguments { get; set; }
        }
    }
}
