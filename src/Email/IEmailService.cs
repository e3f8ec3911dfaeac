/*
 * Declares an email composer: subject and body are set by separate calls, and SendAsync takes the
 * recipient and an optional sender.
 */
#region using

using System.Threading.Tasks;

#endregion

namespace Framework.Core.Email;

public interface IEmailService{
  void  SetSubject(string sSubject);
  void  SetBody(string    sBody);
  void  AddBody(string    sContent);
  void  ClearBody();
  Task SendAsync(string sToName, string sToAddress, string? sFromName = null, string? sFromAddress = null);
}
