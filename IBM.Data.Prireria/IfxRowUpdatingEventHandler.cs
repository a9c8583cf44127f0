/*
 * Handler signature that receives IfxRowUpdatingEventArgs, sent before a row's command runs.
 */
namespace IBM.Data.Prireria
{
	public delegate void IfxRowUpdatingEventHandler(object sender, IfxRowUpdatingEventArgs e);
}
