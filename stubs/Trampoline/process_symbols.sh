#!/bin/sh
# Stand-in for the editor's Xcode template: the symbol-processing script the crash-reporting phases run.
echo "process_symbols: $*"
