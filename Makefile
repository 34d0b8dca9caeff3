test:
	dotnet test tests

run:
	dotnet build -v q example
	mono example/bin/Debug/net48/ThumbnailHost.exe $(ARGS)

.PHONY: test run
