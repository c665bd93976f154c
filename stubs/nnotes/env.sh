# Stand-in for the HCL/Lotus Notes C API (nnotes.dll) for this project, not the real product.
# Source this file (bash) after `make` to run the plug-in against the stand-in:
#   MONO_REGISTRY_PATH  Mono's file registry holding HKLM\SOFTWARE\Lotus\Notes\9.0 (Path, DataPath)
#   NOTES_DATA_DIR      the Notes data directory (kept if already set)
#   PATH                gains this folder, the "Notes program directory" the plug-in looks for
#   LD_LIBRARY_PATH     gains build/, where Mono finds libnnotes.so for [DllImport("nnotes.dll")]
# Times are converted to text as "yyyy-MM-dd HH:mm:ss" in the local time zone, which
# DateTime.TryParse reads in any culture, so neither LANG nor TZ needs to be set here.
# Optional: NOTES_SERVERS (comma-separated server names), NOTES_USER (@UserName),
# NOTES_NOW (a fixed clock for @Now/@Today, e.g. 2024-03-15T12:00:00Z).

_nnotes_here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export MONO_REGISTRY_PATH="$_nnotes_here/build/registry"
export NOTES_DATA_DIR="${NOTES_DATA_DIR:-$_nnotes_here/data}"
case ":$PATH:" in *":$_nnotes_here:"*) ;; *) export PATH="$PATH:$_nnotes_here" ;; esac
case ":${LD_LIBRARY_PATH:-}:" in
  *":$_nnotes_here/build:"*) ;;
  *) export LD_LIBRARY_PATH="${LD_LIBRARY_PATH:+$LD_LIBRARY_PATH:}$_nnotes_here/build" ;;
esac
unset _nnotes_here
