MCS = mcs -sdk:4.8 -target:winexe -r:System.Windows.Forms.dll -r:System.Drawing.dll
SHARED = src/PatchFiles.cs src/PrivateExecutable.cs
# The launcher's file name is the one PatchFiles.Launcher gives.
LAUNCHER = bin/$(shell sed -n 's/.* Launcher = "\([^"]*\)".*/\1/p' src/PatchFiles.cs)

all: bin/Setup.exe $(LAUNCHER)

bin/Setup.exe: src/Setup.cs $(SHARED)
	@mkdir -p bin
	$(MCS) -out:$@ $^

$(LAUNCHER): src/Launcher.cs $(SHARED)
	@mkdir -p bin
	$(MCS) -out:$@ $^

test: all
	bash tests/run.sh

.PHONY: all test
