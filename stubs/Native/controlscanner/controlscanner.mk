# 3D scanner control (cysario 004 ControlScanner imports "controlscanner").
TARGETS += $(BUILD)/libcontrolscanner.so

controlscanner: $(BUILD)/libcontrolscanner.so

$(BUILD)/libcontrolscanner.so: controlscanner/controlscanner.c | $(BUILD)
	$(CC) $(CFLAGS) -shared -o $@ $<

.PHONY: controlscanner
