/*
 * The red dot that the export page shows beside "Record EWP activity" while recording runs.
 */
using UnityEngine.UI;

namespace ValheimLogExporter
{
    internal sealed class RecordingLight : MaskableGraphic
    {
    }
}
