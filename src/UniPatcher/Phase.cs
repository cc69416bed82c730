/*
 * Ordered stages that an update run can report, ending in DONE or ERROR.
 */
namespace UniPatcher {
	public enum Phase { READY = 0, SCANNING_LOCAL_FILES, SCANNED_LOCAL_FILES, DOWNLOADING, DONE, ERROR }	
}
