/*
 * Handler signature that receives IfxRowUpdatedEventArgs, the typed arguments sent after a row is
 * written.
 */
namespace IBM.Data.Prireria
{
	public delegate void IfxRowUpdatedEventHandler(object sender, IfxRowUpdatedEventArgs e);
}
