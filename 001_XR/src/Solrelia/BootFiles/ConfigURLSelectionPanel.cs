/*
 * Declares a selection panel that adds nothing to its base class.
 */
using TMPro;

namespace Solrelia.BootFiles
{
    public class ConfigURLSelectionPanel : BaseConfigURLSelectionPanel
    {
    }
}
