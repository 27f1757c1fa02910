#!/bin/bash
# Builds the stand-ins into stubs/bin: the kernel32 library and the three helper programs.
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -o bin/libkernel32.so kernel32.c -ldl
mcs -out:bin/create_ifs_cache_cpp create_ifs_cache_cpp.cs cache_file.cs
mcs -out:bin/raytrace_cl_cpp -r:System.Drawing raytrace_cl_cpp.cs cache_file.cs
mcs -out:bin/join_png_cpp -r:System.Drawing join_png_cpp.cs
