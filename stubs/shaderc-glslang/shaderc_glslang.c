/*
 * Not a stand-in. Debian's libshaderc.so.1 uses glslang and SPIRV-Tools without linking them, and
 * Debian ships both only as static archives; libshaderc_glslang.so (see CMakeLists.txt) carries
 * those real archives and depends on libshaderc.so.1, so loading it completes shaderc. This file
 * only gives the library a source of its own.
 */
void shaderc_glslang_loaded(void) {}
