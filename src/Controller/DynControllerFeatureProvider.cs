using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Framework.Core.Controller;

// Filter the controller list
public class DynControllerFeatureProvider : IApplicationFeatureProvider<ControllerFeature> 
{
    /// <summary>
    /// Runs when the controller list is built, so only dynamic controllers known to the provider at
    /// that moment are kept; later registrations need the feature repopulated.
    /// </summary>
    public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
    {
        // 1) Éviter/retirer tous les contrôleurs dynamiques existants qui ne sont pas in the list
        foreach (var ctrl in feature.Controllers.Where(obj => obj.GetCustomAttributes<DynamicControllerAttribute>().Any()).ToList())
        {
            // Reference comparison of Type objects; a controller marked dynamic but not registered
            // is dropped.
            if (!DynamicControllerProvider.Singleton.Controllers.Any(obj => obj == ctrl))
                feature.Controllers.Remove(ctrl);
        }

        // 2) Re-Eventuellement additionner les contrôleurs génériques en C#
        var list = DynamicControllerProvider.Singleton.Controllers.Where(obj => obj.IsGenericType).Except(feature.Controllers).ToList();
        // Generic controllers are not found by assembly scanning, so registered generic types are
        // added explicitly; Except avoids duplicates.
        foreach (var type in list)
            feature.Controllers.Add(type.GetTypeInfo());
    }
}
