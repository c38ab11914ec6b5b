OUT = bin/Release/net48
TESTS = tests/bin/Release/net48
RUNNER = $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

.PHONY: build test run

build:
	dotnet build tests/Tests.csproj -c Release -nologo -v q

test: build
	cp $(OUT)/libcrt.so $(OUT)/libgsf.so $(TESTS)/
	xvfb-run -a mono $(RUNNER) $(TESTS)/Tests.dll -noappdomain -parallel none

run:
	dotnet build Program.csproj -c Release -nologo -v q
	mono $(OUT)/Program.exe
