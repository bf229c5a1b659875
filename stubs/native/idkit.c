/* Stand-in for the fingerprint engine's native libraries (idkit.dll and its OpenMP runtime
 * libiomp5md.dll). The plug-in only loads them before showing its dialog; nothing is called. */
int idkit_stand_in = 1;
