// Stand-in for the editor's Xcode project template (Trampoline)
