#!/bin/sh
# Stand-in for Windows' long-path namespace: StudioInstallPaths.ToLongPath prefixes every path
# with \\?\ ; on Linux that prefix is a relative folder name, so a symlink named \\?\ pointing to /
# in the working directory makes \\?\/abs/path reach /abs/path. Run it in the folder the program runs in.
[ -L '\\?\' ] || ln -s / '\\?\'
