// Stand-ins for Plugin.Maui.ScreenSecurity (records whether protection is on), Maui.AppStores (the running
// version is the newest unless a test sets another) and the AutoInject source generator (the app's container
// fills [AutoInject] fields and properties by reflection when it creates an object).
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Plugin.Maui.ScreenSecurity
{
    public interface IScreenSecurity
    {
        bool IsProtectionEnabled { get; }
        void ActivateScreenSecurityProtection();
        void DeactivateScreenSecurityProtection();
    }

    public sealed class ScreenSecurity : IScreenSecurity
    {
        public bool IsProtectionEnabled { get; private set; }
        public void ActivateScreenSecurityProtection() => IsProtectionEnabled = true;
        public void DeactivateScreenSecurityProtection() => IsProtectionEnabled = false;
    }

    public static class ScreenSecurityExtensions
    {
        public static MauiAppBuilder UseScreenSecurity(this MauiAppBuilder builder)
        {
            builder.Services.AddSingleton<IScreenSecurity, ScreenSecurity>();
            return builder;
        }
    }
}

namespace Maui.AppStores
{
    public sealed class AppStoreInfo
    {
        public static AppStoreInfo Current { get; } = new();

        /// <summary>The store's newest version; null means the running one. Only a test sets it.</summary>
        public Version? LatestVersion { get; set; }

        public Task<bool> IsUsingLatestVersionAsync() => Task.FromResult(LatestVersion is null || LatestVersion <= Microsoft.Maui.ApplicationModel.AppInfo.Current.Version);

        public Task OpenApplicationInStoreAsync()
        {
            Console.WriteLine("OPEN: the app's page in the store");
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class AutoInjectAttribute : Attribute { }

    public static class AutoInjectExtensions
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Turns every registration of a class with [AutoInject] members into one whose object gets those members
        /// from the container right after it is created. Call it after the classes are registered.
        /// </summary>
        public static IServiceCollection AddAutoInjection(this IServiceCollection services)
        {
            for (var i = 0; i < services.Count; i++)
            {
                var descriptor = services[i];
                if (descriptor.IsKeyedService || descriptor.ImplementationType is not { } type || !Injected(type).Any())
                    continue;
                services[i] = new ServiceDescriptor(descriptor.ServiceType, provider => Inject(ActivatorUtilities.CreateInstance(provider, type), provider), descriptor.Lifetime);
            }
            return services;
        }

        public static T Inject<T>(T target, IServiceProvider provider) where T : notnull
        {
            foreach (var member in Injected(target.GetType()))
            {
                if (member is FieldInfo field)
                    field.SetValue(target, provider.GetService(field.FieldType));
                else if (member is PropertyInfo property)
                    property.SetValue(target, provider.GetService(property.PropertyType));
            }
            return target;
        }

        static IEnumerable<MemberInfo> Injected(Type type) =>
            type.GetFields(Members).Cast<MemberInfo>().Concat(type.GetProperties(Members)).Where(member => member.IsDefined(typeof(AutoInjectAttribute)));
    }
}
