/* The script Renvavik injects into bank pages is not in the repository; this file stands for lib/wrapper_jstools.js. */
