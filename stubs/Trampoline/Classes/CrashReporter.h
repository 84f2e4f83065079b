// Stand-in for the editor's Xcode project template (Trampoline)
#pragma once
#define ENABLE_IOS_CRASH_REPORTING 0
#define ENABLE_OBJC_UNCAUGHT_EXCEPTION_HANDLER 0
#define ENABLE_CUSTOM_CRASH_REPORTER 0
#define ENABLE_CRASH_REPORT_SUBMISSION 0
