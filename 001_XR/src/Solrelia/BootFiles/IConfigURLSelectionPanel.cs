/*
 * A callback contract for a panel that is told which configuration URL was chosen.
 */
namespace Solrelia.BootFiles
{
	public interface IConfigURLSelectionPanel
	{
		void ConfigURLSelected(ConfigurationFileURL configurationFileURL);
	}
}
