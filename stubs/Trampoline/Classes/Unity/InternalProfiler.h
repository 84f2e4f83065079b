// Stand-in for the editor's Xcode project template (Trampoline)
#pragma once
#define ENABLE_INTERNAL_PROFILER 0
