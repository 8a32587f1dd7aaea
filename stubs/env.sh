# Environment of a stand-in machine (see README): source it in the machine's folder, which is
# also the programs' working directory. STANDIN_WINDOWS defaults to the current directory.
_stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export STANDIN_WINDOWS="${STANDIN_WINDOWS:-$PWD}"
export MONO_REGISTRY_PATH="$STANDIN_WINDOWS/registry"
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/uninstall" "$STANDIN_WINDOWS/INF" # as on every Windows
export PATH="$_stubs/bin:$_stubs/../.tools:$PATH"
export PSModulePath="$_stubs/powershell"
unset _stubs
