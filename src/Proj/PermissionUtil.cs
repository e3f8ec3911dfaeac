/*
 * Encodes and edits a comma-separated permission string in which an entry may carry a project
 * prefix, as in "P:5.read,admin". GetItems splits the string and Extract parses each entry into a
 * project id and a permission. Build turns the pairs back into text, so Add and RemoveProj work by
 * parsing, changing the list and rebuilding.
 */
namespace Framework.Core.Proj
{
	public static class PermissionUtil
	{
		public static string Add(string sPermission, params (string sPerm, int nProjId)[] arPerms)
		{
			// Existing entries come first and the new ones are appended after them; duplicates are
			// kept.
			List<(int nProjId, string sPerm)> arList = GetExtracts(sPermission).Concat(arPerms.Select(x => (x.nProjId, x.sPerm))).ToList();
			return Build(arList);
		}


		public static string RemoveProj(string sPermission, int nProjId)
		{
			return Build(GetExtracts(sPermission).Where(x => x.nProjId != nProjId));
		}


		public static string Build(IEnumerable<(int nProjId, string sPerm)> arPerms)
		{
			return string.Join(',', arPerms.Select(x => Build(x.sPerm, x.nProjId)));
		}
		public static string Build(string sPermission, int nProjId = 0)
		{
			// Id 5 with ".read" gives "P:5.read", and id 0 gives the bare permission, so the
			// output round-trips through Extract.
			string sRetVal = nProjId != 0 ? $"P:{nProjId}" : "";
			sRetVal += sPermission;

			return sRetVal;
		}

		public static IEnumerable<(int nProjId, string sPerm)> GetExtracts(string sPermission)
		{
			return GetItems(sPermission).Select(x => Extract(x));
		}
		public static (int nProjId, string sPerm) Extract(string sPermission)
		{
			int nProjId = 0;
			string sPerm = null;

			// Only a dotted entry is split, so a dot-less one such as "P:5" is kept whole; an id
			// that fails to parse becomes 0.
			if (sPermission.StartsWith("P:") == true && sPermission.Contains('.'))
			{
				int n = sPermission.IndexOf('.');
				int.TryParse(sPermission.Substring(2, n - 2), out nProjId);
				sPerm = sPermission.Substring(n);
			}
			else
				sPerm = sPermission;

			return (nProjId, sPerm);
		}


		public static IEnumerable<string> GetItems(string sPermission)
		{
			// A null string yields no items, and empty entries are dropped, e.g. "a,,b" gives "a"
			// and "b".
			return sPermission?.Split(',', StringSplitOptions.RemoveEmptyEntries)?.ToList() ?? Enumerable.Empty<string>();
		}
	}
}
