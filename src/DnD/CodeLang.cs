/*
 * Lists the languages an action's code body can be written in.
 */
namespace DnDMaker.DnD
{
	public enum CodeLang
	{
		GML,
		JS
	}
}
