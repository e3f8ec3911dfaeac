/*
 * Declares a hook that receives the target object and the DTOConverter during conversion.
 */
#region using

using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

#endregion

namespace Framework.Core.Utils;

public interface IDTOConvertable{
  void OnDTOConvert(object trg, DTOConverter ctx);
}
