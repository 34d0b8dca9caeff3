export LD_LIBRARY_PATH := $(CURDIR)/stubs:$(LD_LIBRARY_PATH)
export MONO_REGISTRY_PATH := $(CURDIR)/tests/obj/registry

test: stubs/libole32.so
	dotnet test tests

run: stubs/libole32.so
	dotnet build -v q example
	mono example/bin/Debug/net48/ThumbnailHost.exe $(ARGS)

stubs/libole32.so: stubs/ole32.c
	gcc -shared -fPIC -o $@ $< $$(pkg-config --cflags --libs libgsf-1)

.PHONY: test run
