/* Shared helpers of the native stand-ins. */
#ifndef STUBS_COMMON_H
#define STUBS_COMMON_H
#endif
