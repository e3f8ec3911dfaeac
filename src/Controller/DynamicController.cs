/*
 * Lets controller classes carry a route that is chosen at startup instead of one fixed in their
 * attributes. A type marked with DynamicControllerAttribute is registered in the
 * DynamicControllerProvider singleton, optionally with a route. AddDynControllers adds
 * DynamicControllerRouteConvention, which asks the provider for each controller's route while the
 * MVC application model is built, so registration has to happen before that. A route passed at
 * registration wins over the attribute's template. Controllers with neither keep their normal
 * routing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Framework.Core.Controller
{
  /// <summary>
  /// The optional template is the fallback route when no route is given at registration.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class DynamicControllerAttribute : Attribute
  {
    public DynamicControllerAttribute(string sTemplate = null)
    {
      Template = sTemplate;
    }

    public string Template { get; protected set; }
  }

  public static class DynamicControllerEx
  {
    public static void AddDynControllers(this IServiceCollection services, JsonNamingPolicy jsonNamingPolicy = null)
    {
      // Besides the route convention, this adds DynControllerFeatureProvider to the application
      // part manager and sets the JSON options for every controller.
      services.AddControllers(o => o.Conventions.Add(new DynamicControllerRouteConvention()))
              .ConfigureApplicationPartManager(x => x.FeatureProviders.Add(new DynControllerFeatureProvider()))
              .AddJsonOptions(
                              options =>
                              {
                                // Preserve writes $id and $ref metadata, so object cycles and
                                // shared references serialize instead of failing; a null naming
                                // policy keeps property names as they are declared.
                                options.JsonSerializerOptions.ReferenceHandler       = ReferenceHandler.Preserve;
                                options.JsonSerializerOptions.PropertyNamingPolicy = jsonNamingPolicy;
                              }
                             );
    }
  }

  public class DynamicControllerProvider
  {
    /// <summary>
    /// Created lazily on first access without a lock.
    /// </summary>
    private static DynamicControllerProvider _singleton;

    public static DynamicControllerProvider Singleton
    {
      get
      {
        if (_singleton == null)
          _singleton = new();
        return _singleton;
      }
    }

    /// <summary>
    /// Maps each registered controller type to its route; the route can be null, and GetRouteOf
    /// then falls back to the attribute.
    /// </summary>
    private Dictionary<Type, string> _controllers = new();
    public IEnumerable<Type> Controllers => _controllers.Keys;

    public static void Register<T>(string sRoute = null)
      where T:ControllerBase
    {
      Register(typeof(T), sRoute);
    }

    /// <summary>
    /// Types without DynamicControllerAttribute throw; a second registration of one type is
    /// ignored, so its first route stays.
    /// </summary>
    public static void Register(Type ctrlInfo, string sRoute = null)
    {
      if (ctrlInfo == null)
        throw new ArgumentException("Type not defined!");
      // Checked before the duplicate test, so an unmarked type throws even if it was somehow
      // already present.
      if (!ctrlInfo.GetCustomAttributes<DynamicControllerAttribute>().Any())
        throw new ArgumentException("Missing DynamicControllerAttribute!");

      var ctrlType = Singleton._controllers.Keys.FirstOrDefault(obj => obj==ctrlInfo);
      if (ctrlType == null)
        Singleton._controllers.Add(ctrlInfo, sRoute);
    }
    
    public string GetRouteOf(Type ctrlInfo)
    {
      // A route that is null or empty at registration falls through to the attribute template;
      // null means "leave this controller alone".
      if (_controllers.TryGetValue(ctrlInfo, out var route) && !string.IsNullOrEmpty(route))
        return route;
      var dynamicAttribute = ctrlInfo.GetCustomAttribute<DynamicControllerAttribute>();
      if (!string.IsNullOrEmpty(dynamicAttribute?.Template))
        return dynamicAttribute.Template;
      return null;
    }
  }

  public class DynamicControllerRouteConvention : IControllerModelConvention
  {
    public void Apply(ControllerModel controller)
    {
      var sRoute = DynamicControllerProvider.Singleton.GetRouteOf(controller.ControllerType);
      if (sRoute != null)
      {
        // Setting the name also makes a [controller] token in existing attribute routes resolve to
        // this route.
        controller.ControllerName = sRoute;
        // Fills the first selector without an attribute route, or adds a new one unless an
        // attribute route already takes the route through [controller], so existing attribute
        // routes stay.
        var selector = controller.Selectors.FirstOrDefault(x => x.AttributeRouteModel == null);
        if (selector != null)
          selector.AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(sRoute));
        else if (!controller.Selectors.Any(x => x.AttributeRouteModel!.Template?.Contains("[controller]") == true))
        {
          controller.Selectors.Add(new SelectorModel()
                                   {
                                       AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(sRoute))
                                   }
                                  );
        }
      }
    }
  }
}
